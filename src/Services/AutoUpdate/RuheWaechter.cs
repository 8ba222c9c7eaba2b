using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Die Ruhe an der Box selbst: laufende und letzte Geraeteaktionen (<see cref="GeraeteAktivitaet"/>),
/// der von der Kassensoftware gemeldete Leerlauf (<see cref="AnzeigeMeldung"/>) und die Aenderungsmarke
/// der lokalen Datenbank.
/// </summary>
public sealed class RuheWaechter : IRuheWaechter
{
    private readonly GeraeteAktivitaet _geraete;
    private readonly AnzeigeMeldung _anzeige;
    private readonly ICouchDbService? _couch;

    public RuheWaechter(GeraeteAktivitaet geraete, AnzeigeMeldung anzeige, ICouchDbService? couch = null)
    {
        _geraete = geraete;
        _anzeige = anzeige;
        _couch = couch;
    }

    public RuheUrteil Urteil(DateTime jetztUtc)
    {
        var laufend = _geraete.Laufend;
        if (laufend > 0)
            return new RuheUrteil(false, $"{laufend} Geraeteaktion(en) laufen ({_geraete.LetzteQuelle})");

        var geraetRuht = jetztUtc - _geraete.LetzteAktivitaetUtc;
        if (geraetRuht < BetriebsruhePruefer.Ruhezeit)
            return new RuheUrteil(false,
                $"Geraet zuletzt vor {(int)geraetRuht.TotalMinutes} min benutzt ({_geraete.LetzteQuelle})");

        // Ohne gueltige Meldung der Kassensoftware zaehlen nur die Geraete.
        var leerlauf = _anzeige.LeerlaufSekunden(jetztUtc);
        if (leerlauf < BetriebsruhePruefer.Ruhezeit.TotalSeconds)
            return new RuheUrteil(false, $"Kassensoftware meldet Benutzung vor {leerlauf} s");

        return new RuheUrteil(true, $"Geraete seit {(int)geraetRuht.TotalMinutes} min ruhig"
            + (leerlauf is null ? "" : $", Kassensoftware seit {leerlauf / 60} min unbenutzt")
            + (_anzeige.ShellVeraltet ? ", ihr Update steht aus" : ""));
    }

    public async Task<string?> DatenbankMarkeAsync(string datenbank)
    {
        // Ohne CouchDB-Dienst gibt es keine Marke.
        if (_couch is null)
            return null;
        try
        {
            var marke = await _couch.GetLocalUpdateSeqAsync(datenbank);
            return string.IsNullOrWhiteSpace(marke) ? null : marke;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
