namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Was die getrennt laufende Kassensoftware zuletzt gemeldet hat (<c>POST /rest/anzeige-meldung</c>):
/// wie lange das Geraet schon ungenutzt ist und ob ihr eigenes Update aussteht. Fuer die Ruhepruefung
/// und deren Grund im Status.
/// </summary>
public sealed class AnzeigeMeldung
{
    /// <summary>So lange gilt eine Meldung; danach ist wieder unbekannt, ob das Geraet benutzt wird.</summary>
    internal static readonly TimeSpan Gueltigkeit = TimeSpan.FromMinutes(10);

    private readonly object _sperre = new();
    private readonly Func<DateTime> _jetztUtc;
    private int _leerlaufSekunden;
    private bool _shellVeraltet;
    private DateTime? _gemeldetUtc;

    public AnzeigeMeldung(Func<DateTime>? jetztUtc = null)
    {
        _jetztUtc = jetztUtc ?? (() => DateTime.UtcNow);
    }

    /// <summary>Merkt die Meldung mit ihrer Zeit.</summary>
    public void Melde(int leerlaufSekunden, bool shellVeraltet)
    {
        lock (_sperre)
        {
            _leerlaufSekunden = leerlaufSekunden;
            _shellVeraltet = shellVeraltet;
            _gemeldetUtc = _jetztUtc();
        }
    }

    /// <summary>Die Kassensoftware meldete zuletzt ein ausstehendes Update ihrer Oberflaeche.</summary>
    public bool ShellVeraltet
    {
        get { lock (_sperre) return _shellVeraltet; }
    }

    /// <summary>
    /// Der Leerlauf zu <paramref name="jetztUtc"/>: der gemeldete Wert plus die Zeit seit der Meldung;
    /// null ohne Meldung oder wenn die letzte aelter als <see cref="Gueltigkeit"/> ist.
    /// </summary>
    public int? LeerlaufSekunden(DateTime jetztUtc)
    {
        lock (_sperre)
        {
            if (_gemeldetUtc is not { } gemeldet || jetztUtc - gemeldet > Gueltigkeit)
                return null;
            return _leerlaufSekunden + (int)Math.Max(0, (jetztUtc - gemeldet).TotalSeconds);
        }
    }
}
