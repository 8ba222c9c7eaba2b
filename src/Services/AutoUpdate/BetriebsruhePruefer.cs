using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>Die Aenderungsmarke der Datenbank und seit wann sie unveraendert ist.</summary>
/// <param name="MarkeNeu">Die Marke weicht von der uebergebenen ab; der Aufrufer merkt sie sich neu.</param>
public sealed record MarkenStand(string Marke, DateTime UnveraendertSeitUtc, bool MarkeNeu);

/// <summary>Eine Messung der Betriebsruhe: Urteil, Quelle (<see cref="BetriebsruheInfo"/>) und Rohdaten.</summary>
public sealed record BetriebsruheErgebnis(
    RuheUrteil Urteil, string Quelle, BetriebsruheMessung? Messung, MarkenStand? Marke, DateTime GemessenUtc)
{
    public bool Ruhig => Urteil.Ruhig;
}

/// <summary>
/// Ob die Kasse gerade ruht, so dass ein Update oder das Ausschalten kein laufendes Geschaeft unterbricht.
/// Zuerst die Box selbst (<see cref="IRuheWaechter"/>); auf dem Kassenserver dann die Antwort der Kasse
/// (<c>/rest/betriebsruhe</c>) und, wo es die Abfrage nicht gibt, die Aenderungsmarke der Datenbank.
/// Nicht messbar heisst nicht ruhig.
/// </summary>
public class BetriebsruhePruefer
{
    /// <summary>So lange muss alles unbenutzt bzw. unveraendert sein.</summary>
    internal static readonly TimeSpan Ruhezeit = TimeSpan.FromMinutes(5);

    private readonly IConfigService _config;
    private readonly IRuheWaechter _waechter;
    private readonly IBetriebsruheClient _client;
    private readonly Func<DateTime> _jetztUtc;

    public BetriebsruhePruefer(IConfigService config, IRuheWaechter waechter, IBetriebsruheClient client,
        Func<DateTime>? jetztUtc = null)
    {
        _config = config;
        _waechter = waechter;
        _client = client;
        _jetztUtc = jetztUtc ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Misst die Betriebsruhe. <paramref name="marke"/> und <paramref name="markeSeitUtc"/> sind die vom
    /// Aufrufer gemerkte Datenbankmarke der letzten Messung.
    /// </summary>
    /// <param name="kassenserver">Die Box ist der Kassenserver: ihre Kasse und Datenbank zaehlen mit.</param>
    public async Task<BetriebsruheErgebnis> MessenAsync(string? marke, DateTime? markeSeitUtc, bool kassenserver,
        CancellationToken ct = default)
    {
        var jetzt = _jetztUtc();
        var geraete = _waechter.Urteil(jetzt);
        if (!geraete.Ruhig || !kassenserver)
            return new BetriebsruheErgebnis(geraete, BetriebsruheInfo.QuelleGeraete, null, null, jetzt);

        var (lage, messung) = await _client.AbfragenAsync(ct);
        if (lage == BetriebsruheAbfrage.Gemessen && messung is not null)
            return new BetriebsruheErgebnis(Einteilen(messung, jetzt), BetriebsruheInfo.QuelleBetriebsruhe, messung, null, jetzt);
        if (lage != BetriebsruheAbfrage.NichtVorhanden)
            return new BetriebsruheErgebnis(new RuheUrteil(false, "Betriebsruhe der Kasse nicht messbar"),
                BetriebsruheInfo.QuelleUnbekannt, null, null, jetzt);

        // Die Kasse kennt die Abfrage nicht: dann zaehlt, ob sich ihre Datenbank noch aendert.
        var datenbank = _config.CurrentConfig.DatabaseName;
        var neu = string.IsNullOrWhiteSpace(datenbank) ? null : await _waechter.DatenbankMarkeAsync(datenbank + "_maindb");
        if (neu is null)
            return new BetriebsruheErgebnis(new RuheUrteil(false, "Kasse ohne Betriebsruhe-Abfrage, Datenbankmarke nicht lesbar"),
                BetriebsruheInfo.QuelleUnbekannt, null, null, jetzt);
        if (neu != marke || markeSeitUtc is not { } seit)
            return new BetriebsruheErgebnis(new RuheUrteil(false, "Datenbank hat sich eben geaendert"),
                BetriebsruheInfo.QuelleDatenbankmarke, null, new MarkenStand(neu, jetzt, true), jetzt);

        var unveraendert = jetzt - seit;
        var ruhig = unveraendert >= Ruhezeit;
        return new BetriebsruheErgebnis(
            new RuheUrteil(ruhig, $"Datenbank {(ruhig ? "seit" : "erst seit")} {(int)unveraendert.TotalMinutes} min unveraendert"),
            BetriebsruheInfo.QuelleDatenbankmarke, null, new MarkenStand(neu, seit, false), jetzt);
    }

    /// <summary>Das Urteil aus der Messung der Kasse: offene Bons, Tische, Uhren, ein laufender Abschluss
    /// oder eine Aktivitaet innerhalb der <see cref="Ruhezeit"/> verhindern.</summary>
    internal static RuheUrteil Einteilen(BetriebsruheMessung messung, DateTime jetztUtc)
    {
        var hindernisse = new List<string>();
        if (messung.AbschlussLaeuft) hindernisse.Add("Tagesabschluss laeuft");
        if (messung.OffeneBons > 0) hindernisse.Add($"{messung.OffeneBons} offene Bons");
        if (messung.OffeneTische > 0) hindernisse.Add($"{messung.OffeneTische} offene Tische");
        if (messung.LaufendeUhren > 0) hindernisse.Add($"{messung.LaufendeUhren} laufende Uhren");
        var seit = messung.LetzteAktivitaetUtc is { } aktiv ? jetztUtc - aktiv : (TimeSpan?)null;
        if (seit < Ruhezeit) hindernisse.Add($"Kasse zuletzt vor {(int)seit!.Value.TotalMinutes} min benutzt");

        return hindernisse.Count > 0
            ? new RuheUrteil(false, string.Join(", ", hindernisse))
            : new RuheUrteil(true, "keine offenen Bons, Tische und Uhren"
                + (seit is { } s ? $", Kasse seit {(int)s.TotalMinutes} min unbenutzt" : ""));
    }
}
