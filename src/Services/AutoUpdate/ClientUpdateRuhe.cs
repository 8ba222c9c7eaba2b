using PrisaVan.Models;
using PrisaVan.Interfaces;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Die Ruhe fuer das Update in der Rolle client: das Geraet hat keine eigene Kasse, also zaehlt nur die
/// Box selbst — und ruhig ist sie erst, wenn die Kassensoftware auf dem Geraet ihren Leerlauf meldet.
/// </summary>
public sealed class ClientUpdateRuhe
{
    private readonly IRuheWaechter _waechter;
    private readonly AnzeigeMeldung _anzeige;
    private readonly Func<DateTime> _jetztUtc;

    public ClientUpdateRuhe(IRuheWaechter waechter, AnzeigeMeldung anzeige, Func<DateTime>? jetztUtc = null)
    {
        _waechter = waechter;
        _anzeige = anzeige;
        _jetztUtc = jetztUtc ?? (() => DateTime.UtcNow);
    }

    public BetriebsruheErgebnis Messen()
    {
        var jetzt = _jetztUtc();
        var urteil = _anzeige.LeerlaufSekunden(jetzt) is null
            ? new RuheUrteil(false, "Kassensoftware meldet keinen Leerlauf")
            : _waechter.Urteil(jetzt);
        return new BetriebsruheErgebnis(urteil, BetriebsruheInfo.QuelleGeraete, null, null, jetzt);
    }
}
