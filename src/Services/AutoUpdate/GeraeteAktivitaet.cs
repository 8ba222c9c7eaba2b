namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Aktivitaet des Geraets: Anzahl laufender Aktionen, Zeitpunkt und Quelle
/// der letzten Aktivitaet.
/// </summary>
public sealed class GeraeteAktivitaet
{
    private readonly object _sperre = new();
    private readonly Func<DateTime> _jetztUtc;
    private int _laufend;
    private DateTime _letzteUtc;
    /// <summary>
    /// Until the first report, the construction time and this source stand as the last activity.
    /// </summary>
    private string _letzteQuelle = "Start von prisavan";

    public GeraeteAktivitaet(Func<DateTime>? jetztUtc = null)
    {
        // The clock can be injected so times are reproducible; the constructor reads it once for
        // the initial value.
        _jetztUtc = jetztUtc ?? (() => DateTime.UtcNow);
        _letzteUtc = _jetztUtc();
    }

    /// <summary>
    /// Meldet eine einmalige Aktivitaet.
    /// </summary>
    public void Melde(string quelle)
    {
        lock (_sperre)
        {
            _letzteUtc = _jetztUtc();
            _letzteQuelle = quelle;
        }
    }

    /// <summary>
    /// Beginnt eine laufende Aktivitaet, die mit Dispose des Ergebnisses endet
    /// (etwa per <c>using</c>).
    /// </summary>
    public IDisposable Beginne(string quelle)
    {
        lock (_sperre)
        {
            _laufend++;
            _letzteUtc = _jetztUtc();
            _letzteQuelle = quelle;
        }
        // The Ende keeps the source, so ending an activity records it again as the latest source.
        return new Ende(this, quelle);
    }

    /// <summary>
    /// Umhuellt einen Befehlsbearbeiter so, dass jeder Aufruf als laufende Aktivitaet zaehlt.
    /// </summary>
    public Func<T, CancellationToken, Task<R>> Umhuelle<T, R>(
        Func<T, CancellationToken, Task<R>> innen,
        Func<T, string> quelle)
    {
        return async (befehl, ct) =>
        {
            // The counter is released even when the handler throws or is cancelled, since using
            // disposes in every case.
            using var _ = Beginne(quelle(befehl));
            return await innen(befehl, ct);
        };
    }

    public int Laufend
    {
        get { lock (_sperre) return _laufend; }
    }

    public DateTime LetzteAktivitaetUtc
    {
        get { lock (_sperre) return _letzteUtc; }
    }

    public string LetzteQuelle
    {
        get { lock (_sperre) return _letzteQuelle; }
    }

    private sealed class Ende : IDisposable
    {
        private readonly GeraeteAktivitaet _aktivitaet;
        private readonly string _quelle;
        private int _fertig;

        public Ende(GeraeteAktivitaet aktivitaet, string quelle)
        {
            _aktivitaet = aktivitaet;
            _quelle = quelle;
        }

        /// <summary>
        /// Dispose can run from any thread; Interlocked ensures the count drops at most once per
        /// Beginne.
        /// </summary>
        public void Dispose()
        {
            // Nur einmal wirksam - ein zweites Dispose aendert nichts.
            if (Interlocked.Exchange(ref _fertig, 1) == 1)
            {
                return;
            }
            lock (_aktivitaet._sperre)
            {
                // Clamped at zero so the count never goes negative.
                _aktivitaet._laufend = Math.Max(0, _aktivitaet._laufend - 1);
                // Ending also counts as activity, so the idle time is measured from when the last
                // action finished.
                _aktivitaet._letzteUtc = _aktivitaet._jetztUtc();
                _aktivitaet._letzteQuelle = _quelle;
            }
        }
    }
}
