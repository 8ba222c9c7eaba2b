/*
 * Tests the quiet-state judgment and the HTTP endpoints around it. Pruefer builds a
 * BetriebsruhePruefer over fake config, a RuheWaechter with device activity, the till software's
 * idle report and a fake CouchDB, and the fake till handler, all at the fixed time Jetzt. The
 * remaining tests go through the running program fixture to set and check the shutdown time and to
 * send the till software's idle report.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.AutoUpdate;
using PrisaVan.Services.SystemAus;

namespace PrisaVan.Tests;

/// <summary>Das Ruheurteil (Box, Kasse, Datenbankmarke), die Meldung der Kassensoftware und System aus.</summary>
[Collection("Programm")]
public class BetriebsruheTests(ProgrammFixture programm)
{
    /// <summary>
    /// Fixed measurement time; the fakes and expected reasons are computed against it.
    /// </summary>
    private static readonly DateTime Jetzt = new(2026, 7, 6, 5, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The CouchDB fake returns the marker "17-g1" only for "wirt_maindb", the configured database
    /// name plus _maindb, and an empty string for anything else. Devices default to last active one
    /// hour ago.
    /// </summary>
    private static BetriebsruhePruefer Pruefer(HttpStatusCode status, string json,
        GeraeteAktivitaet? geraete = null, AnzeigeMeldung? anzeige = null) =>
        new(Attrappe.Neu<IConfigService>((_, _) => new AppConfig { DatabaseName = "wirt" }),
            new RuheWaechter(geraete ?? new GeraeteAktivitaet(() => Jetzt.AddHours(-1)), anzeige ?? new AnzeigeMeldung(),
                Attrappe.Neu<ICouchDbService>((_, a) => Task.FromResult(a[0] is "wirt_maindb" ? "17-g1" : ""))),
            new BetriebsruheClient(NullLogger<BetriebsruheClient>.Instance, new HttpClient(new Kasse(status, json))), () => Jetzt);

    /// <summary>
    /// Status 200 is judged from the body, 503 gives no verdict, 404 falls back to the database
    /// marker, which counts as new here. The third case's last activity lies two minutes before
    /// Jetzt.
    /// </summary>
    [Theory]
    [InlineData(200, 0, 0, false, "null", true, "betriebsruhe", "keine offenen Bons, Tische und Uhren")]
    [InlineData(200, 0, 3, true, "null", false, "betriebsruhe", "Tagesabschluss laeuft, 3 offene Tische")]
    [InlineData(200, 1, 0, false, "\"2026-07-06T04:58:00Z\"", false, "betriebsruhe", "1 offene Bons, Kasse zuletzt vor 2 min benutzt")]
    [InlineData(503, 0, 0, false, "null", false, "unbekannt", "Betriebsruhe der Kasse nicht messbar")]
    [InlineData(404, 0, 0, false, "null", false, "datenbankmarke", "Datenbank hat sich eben geaendert")]
    public async Task Urteil_aus_der_Antwort_der_Kasse(int status, int bons, int tische, bool abschluss, string aktiv,
        bool ruhig, string quelle, string grund)
    {
        // No previous marker and no time of it are passed.
        var ergebnis = await Pruefer((HttpStatusCode)status, Kasse.Json(bons, tische, abschluss, aktiv)).MessenAsync(null, null, true);

        Assert.Equal((ruhig, quelle, grund), (ergebnis.Ruhig, ergebnis.Quelle, ergebnis.Urteil.Grund));
    }

    [Fact]
    public async Task Unveraenderte_Datenbankmarke_gilt_erst_nach_der_Ruhezeit_als_ruhig()
    {
        // A 404 with empty body forces the database-marker path for both measurements.
        var pruefer = Pruefer(HttpStatusCode.NotFound, "");

        // The same marker as the fake returns, unchanged for 2 minutes, is not quiet and not new;
        // after 6 minutes it counts as quiet.
        var kurz = await pruefer.MessenAsync("17-g1", Jetzt.AddMinutes(-2), true);
        var lang = await pruefer.MessenAsync("17-g1", Jetzt.AddMinutes(-6), true);

        Assert.Equal((false, false), (kurz.Ruhig, kurz.Marke!.MarkeNeu));
        Assert.Equal((true, "Datenbank seit 6 min unveraendert"), (lang.Ruhig, lang.Urteil.Grund));
    }

    [Fact]
    public async Task Geraete_und_Kassensoftware_gehen_der_Kasse_vor()
    {
        var geraete = new GeraeteAktivitaet(() => Jetzt.AddHours(-1));
        // The report clock runs 10 s behind Jetzt, so each report is already 10 s old when
        // measured.
        var anzeige = new AnzeigeMeldung(() => Jetzt.AddSeconds(-10));
        var client = new ClientUpdateRuhe(new RuheWaechter(geraete, anzeige), anzeige, () => Jetzt);
        var pruefer = Pruefer(HttpStatusCode.OK, Kasse.Json(0), geraete, anzeige);
        Assert.Equal("Kassensoftware meldet keinen Leerlauf", client.Messen().Urteil.Grund);

        anzeige.Melde(20, shellVeraltet: true);
        // Reported 20 s idle plus 10 s since the report gives "30 s".
        Assert.Equal("Kassensoftware meldet Benutzung vor 30 s", (await pruefer.MessenAsync(null, null, true)).Urteil.Grund);

        anzeige.Melde(600, shellVeraltet: true);
        // 600 s plus 10 s gives the 10 minutes in the reason.
        Assert.Equal("Geraete seit 60 min ruhig, Kassensoftware seit 10 min unbenutzt, ihr Update steht aus", client.Messen().Urteil.Grund);

        // The device action stays open until the method ends, so the next measurement sees it and
        // names devices as the source.
        using var _ = geraete.Beginne("Agent-Befehl ZvtPayment");
        var belegt = await pruefer.MessenAsync(null, null, false);
        Assert.Equal(("geraete", "1 Geraeteaktion(en) laufen (Agent-Befehl ZvtPayment)"), (belegt.Quelle, belegt.Urteil.Grund));
    }

    /// <summary>
    /// A running migration or trial run blocks, an unconfirmed server blocks; a failed migration
    /// with a prepared trial does not block, leaving the till's open bills to decide.
    /// </summary>
    [Theory]
    [InlineData(MigrationPhase.Paused, TestPhase.Ready, true, 0, "Migration oder Probelauf laeuft")]
    [InlineData(MigrationPhase.Completed, TestPhase.Active, true, 0, "Migration oder Probelauf laeuft")]
    [InlineData(MigrationPhase.Idle, TestPhase.Ready, false, 0, "Box ist Kassenserver, Ausschalten nicht bestaetigt")]
    [InlineData(MigrationPhase.Failed, TestPhase.Prepared, true, 2, "Betriebsruhe (betriebsruhe): 2 offene Bons")]
    [InlineData(MigrationPhase.Idle, TestPhase.Ready, true, 0, "Betriebsruhe (betriebsruhe): keine offenen Bons, Tische und Uhren")]
    public async Task Kassenserver_schaltet_nur_bestaetigt_ohne_laufenden_Vorgang_und_in_Ruhe_aus(
        MigrationPhase migration, TestPhase probelauf, bool bestaetigt, int bons, string grund)
    {
        var cfg = new AppConfig { SystemAusUhrzeit = "23:30", IsLocalServer = true, SystemAusKassenserverBestaetigt = bestaetigt };
        var pruefung = new SystemAusPruefung(Attrappe.Neu<IConfigService>((_, _) => cfg), Pruefer(HttpStatusCode.OK, Kasse.Json(bons)),
            Attrappe.Neu<IMigrationStateStore>((_, _) => new MigrationState { Status = migration }),
            Attrappe.Neu<ITestMigrationStateStore>((_, _) => new TestMigrationState { Phase = probelauf }), () => false);

        var urteil = await pruefung.PruefeAsync();

        // Only the fully quiet case may switch off, so the expected Darf is taken from whether the
        // reason ends with "Uhren".
        Assert.Equal((grund.EndsWith("Uhren"), grund), (urteil.Darf, urteil.Grund));
    }

    /// <summary>
    /// Joins status code and body into one string so a single assert covers both.
    /// </summary>
    private async Task<string> Antwort(Task<HttpResponseMessage> anfrage)
    {
        var antwort = await anfrage;
        return $"{(int)antwort.StatusCode} {await antwort.Content.ReadAsStringAsync()}";
    }

    [Fact]
    public async Task System_aus_einstellen_und_nur_von_der_Box_selbst_pruefen()
    {
        var client = programm.Client();
        var browser = programm.Client();
        // This header marks the client as a browser, which the check endpoint refuses.
        browser.DefaultRequestHeaders.Add("Sec-Fetch-Site", "same-origin");
        const string Pruefen = "/rest/energie/systemaus/pruefen";

        Assert.Contains("\"Darf\":false,\"Grund\":\"keine Ausschalt-Uhrzeit eingestellt\"", await Antwort(client.GetAsync(Pruefen)));
        await client.PostAsJsonAsync("/rest/energie/systemaus", new { SystemAusUhrzeit = "23:30" });
        Assert.Contains("\"SystemAusUhrzeit\":\"23:30\"", await client.GetStringAsync("/rest/energie/systemaus"));
        // With a time set, this box, not a local server, may switch off.
        Assert.Contains("\"Darf\":true,\"Grund\":\"Kasse ohne eigenen Server", await Antwort(client.GetAsync(Pruefen)));
        Assert.StartsWith("403 ", await Antwort(browser.GetAsync(Pruefen)));
        Assert.StartsWith("403 ", await Antwort(programm.Client("192.168.1.20").GetAsync(Pruefen)));
        // Resets the setting, since the program fixture is shared by the whole collection.
        await client.PostAsJsonAsync("/rest/energie/systemaus", new { SystemAusUhrzeit = (string?)null });
    }

    [Fact]
    public async Task Meldung_der_Kassensoftware_nur_von_dieser_Maschine_ohne_Browser()
    {
        Task<string> Melde(string absender, int leerlauf, string? origin = null)
        {
            var client = programm.Client(absender);
            if (origin != null) client.DefaultRequestHeaders.Add("Origin", origin);
            return Antwort(client.PostAsJsonAsync("/rest/anzeige-meldung", new { LeerlaufSekunden = leerlauf, ShellVeraltet = true }));
        }

        // Refusal order: a browser Origin is refused first, then a non-local sender, then a
        // negative idle value.
        Assert.Equal("403 {\"Status\":\"browser_verboten\"}", await Melde("127.0.0.1", 5, "http://127.0.0.1:3000"));
        Assert.Equal("403 {\"Status\":\"nur_lokal\"}", await Melde("192.168.1.20", 5));
        Assert.Equal("400 {\"Status\":\"ungueltig\"}", await Melde("127.0.0.1", -1));
        Assert.Equal("200 {\"Ok\":true}", await Melde("127.0.0.1", 42));
        var meldung = programm.Fabrik.Services.GetRequiredService<AnzeigeMeldung>();
        // Time has passed since the report, so the idle value is at least the reported 42 s.
        Assert.Equal((true, true), (meldung.LeerlaufSekunden(DateTime.UtcNow) >= 42, meldung.ShellVeraltet));
    }
}
