/*
 * Tests the automatic update cycle end to end without a real system. AutoUpdateService is wired
 * over a DispatchProxy fake of the OS layer, whose RunProgAsync records each command line and
 * answers from a table of canned pacman outputs, a fake HTTP handler standing in for the till, and
 * a state file in a per-test temporary folder. Each test sets the fake clock _jetzt and the
 * open-bill count _bons, runs ZyklusAsync and then checks the stored state and the recorded
 * commands. Attrappe and Kasse are also used by the Betriebsruhe and Couch tests.
 */
using System.Net;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.AutoUpdate;
using PrisaVan.Services.Update;

namespace PrisaVan.Tests;

/// <summary>Eine Schnittstelle, die nur gibt, was der Test braucht.</summary>
public class Attrappe : DispatchProxy
{
    private Func<MethodInfo, object?[], object?> _antwort = (_, _) => null;
    /// <summary>
    /// Every interface call, property getters included (they arrive as get_X methods), goes to the
    /// delegate; a null argument array becomes empty so the delegate can index it without checks.
    /// </summary>
    protected override object? Invoke(MethodInfo? m, object?[]? a) => _antwort(m!, a ?? []);

    /// <summary>
    /// The delegate has to return a value of the called method's return type, for async methods a
    /// finished Task of the right kind, because the proxy hands that object back as the result.
    /// </summary>
    public static T Neu<T>(Func<MethodInfo, object?[], object?> antwort)
    {
        // Create returns a T whose runtime type is Attrappe, which is why the cast through object
        // succeeds.
        var t = Create<T, Attrappe>();
        ((Attrappe)(object)t!)._antwort = antwort;
        return t;
    }
}

/// <summary>Die Kasse (/rest/betriebsruhe) antwortet mit Status und JSON.</summary>
public sealed class Kasse(HttpStatusCode status, string json) : HttpMessageHandler
{
    /// <summary>
    /// Only bills, tables, closing flag and last activity vary; running clocks and last booking
    /// stay fixed. aktiv is inserted raw, so callers pass "null" or a quoted JSON string. Json(2)
    /// yields offeneBons 2, offeneTische 0, abschlussLaeuft false.
    /// </summary>
    public static string Json(int bons, int tische = 0, bool abschluss = false, string aktiv = "null") =>
        $"{{\"offeneBons\":{bons},\"offeneTische\":{tische},\"laufendeUhren\":0,\"abschlussLaeuft\":{(abschluss ? "true" : "false")},"
        + $"\"letzteAktivitaetUtc\":{aktiv},\"letzteBuchungUtc\":null}}";

    /// <summary>
    /// The request is ignored: every call, whatever its path, gets the same status and body.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
        Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, null, "application/json") });
}

/// <summary>Das automatische Update ueber PacmanPaketQuelle (pacman antwortet mit seiner Ausgabe),
/// BetriebsruhePruefer und Zustandsdatei.</summary>
public class AutoUpdateTests : IDisposable
{
    /// <summary>
    /// The exact install command line; tests check whether it appears among the recorded calls.
    /// </summary>
    private const string Einspielen = "/usr/bin/sudo /opt/prisavan/scripts/pacman-abgekoppelt.sh -S --noconfirm prisavan10";
    private readonly string _ordner = Directory.CreateTempSubdirectory("autoupdate-").FullName;
    private readonly AppConfig _cfg = new() { SystemId = "box-1", IsLocalServer = true };
    private readonly List<string> _aufrufe = new();
    /// <summary>
    /// Keys are the program path and arguments joined by single spaces, the same form Lauf builds.
    /// </summary>
    private readonly Dictionary<string, ProcessResult> _pacman = new();
    private DateTimeOffset _jetzt = new(2026, 7, 6, 7, 0, 0, TimeSpan.FromHours(2));
    /// <summary>
    /// Read once when Dienst builds the till handler, so it must be set before Dienst is called.
    /// </summary>
    private int _bons;
    private readonly AutoUpdateZustandStore _store;

    public AutoUpdateTests()
    {
        _store = new(NullLogger<AutoUpdateZustandStore>.Instance, Path.Combine(_ordner, "auto-update.json"));
        // Repo main fuehrt prisavan10 neuer als installiert, dikasnext gleich; bash kommt aus core.
        foreach (var (aufruf, ausgabe) in new[] { ("pacman-conf --repo-list", "core\nmain"),
            ("sudo pacman -Slq main", "prisavan10\ndikasnext"), ("sudo pacman -Slq core", "bash"),
            ("sudo pacman -Qq", "bash\ndikasnext\nprisavan10"), ("sudo pacman -Qi prisavan10", "Version : 10.1-1"),
            ("sudo pacman -Si prisavan10", "Repository : main\nVersion : 10.2-1"), ("sudo pacman -Qi dikasnext", "Version : 3.0-1"),
            ("sudo pacman -Si dikasnext", "Version : 3.0-1"), ("sudo pacman -S --print --print-format %n --noconfirm prisavan10", "prisavan10") })
            _pacman["/usr/bin/" + aufruf] = new() { Output = ausgabe + "\n" };
    }

    /// <summary>
    /// Removes the folder recursively, taking the state file and lock file with it.
    /// </summary>
    public void Dispose() => Directory.Delete(_ordner, true);

    private AutoUpdateService Dienst()
    {
        // RunProgAsync gets program and argument array; ("/usr/bin/sudo", ["pacman", "-Qq"])
        // becomes "/usr/bin/sudo pacman -Qq" and is answered from the table. Any other method gets
        // a finished Task<bool> of true.
        var os = Attrappe.Neu<IOsToolsService>((m, a) => m.Name switch
        {
            "get_IsLinux" => true,
            "GetUnitStatusAsync" => Task.FromResult<SystemDUnit?>(new SystemDUnit()),
            "RunProgAsync" => Task.FromResult(Lauf(string.Join(" ", [(string)a[0]!, .. (string[])a[1]!]))),
            _ => Task.FromResult(true),
        });
        var config = Attrappe.Neu<IConfigService>((_, _) => _cfg);
        // Devices were last active one hour before the fake now, so they count as idle.
        var waechter = new RuheWaechter(new GeraeteAktivitaet(() => _jetzt.UtcDateTime.AddHours(-1)), new AnzeigeMeldung());
        var kasse = new BetriebsruheClient(NullLogger<BetriebsruheClient>.Instance, new HttpClient(new Kasse(HttpStatusCode.OK, Kasse.Json(_bons))));
        var quelle = new PacmanPaketQuelle(NullLogger<PacmanPaketQuelle>.Instance, os, _ordner,
            new VersionsSperre(Path.Combine(_ordner, "gesperrt")), TimeSpan.Zero, 1);
        // Each time-dependent part reads _jetzt through a lambda, so moving the clock between
        // cycles affects the same service.
        return new AutoUpdateService(NullLogger<AutoUpdateService>.Instance, config, os, _store, quelle,
            new BasisBeimStartSkript(os, NullLogger<BasisBeimStartSkript>.Instance, _ordner),
            new BetriebsruhePruefer(config, waechter, kasse, () => _jetzt.UtcDateTime),
            Attrappe.Neu<IVerbindlicherUpdateFeed>((_, _) => Task.FromResult<VerbindlicherFeedStand?>(null)),
            jetzt: () => _jetzt, basisStandDatei: Path.Combine(_ordner, "basis-stand.txt"));
    }

    private ProcessResult Lauf(string aufruf)
    {
        _aufrufe.Add(aufruf);
        // Commands missing from the table are still recorded and get a new default ProcessResult.
        return _pacman.GetValueOrDefault(aufruf) ?? new ProcessResult();
    }

    [Theory]
    [InlineData(4, 0, "wartet auf das Einspielfenster 06:00–09:00")]
    [InlineData(7, 2, "Kasse nicht in Ruhe: 2 offene Bons")]
    [InlineData(7, 0, null)]
    public async Task Spielt_nur_im_Fenster_und_bei_Betriebsruhe_ein(int stunde, int bons, string? hinweis)
    {
        // Moves the clock from 07:00 to the given hour; stunde 4 gives AddHours(-3), 04:00.
        _jetzt = _jetzt.AddHours(stunde - 7);
        _bons = bons;
        // Seeds the state as if the last check was an hour ago and version 10.2-1 were already
        // waiting.
        _store.Save(new() { LetztePruefungUtc = _jetzt.UtcDateTime.AddHours(-1), Wartend = new() { ["prisavan10"] = "10.2-1" } });

        await Dienst().ZyklusAsync();

        var zustand = _store.Load();
        Assert.Equal(hinweis, zustand.RolloutHinweis);
        // The install command runs exactly in the case without a hint.
        Assert.Equal(hinweis is null, _aufrufe.Contains(Einspielen));
        Assert.Equal(hinweis is null ? 0 : 1, zustand.Wartend.Count);
        // The quiet source is recorded only for the 07:00 cases, where the till was actually
        // asked.
        Assert.Equal(stunde == 7 ? BetriebsruheInfo.QuelleBetriebsruhe : null, zustand.BetriebsruheQuelle);
    }

    [Fact]
    public async Task Pruefung_in_der_Ladestunde_wiederholt_einen_Fehlschlag_erst_nach_dem_Abstand()
    {
        // Ten minutes past the load hour that AutoUpdateFenster derives from SystemId.
        _jetzt = new DateTimeOffset(2026, 7, 6, AutoUpdateFenster.LadeStunde(_cfg.SystemId), 10, 0, _jetzt.Offset);
        _pacman["/usr/bin/sudo pacman -Sw --noconfirm prisavan10"] = new() { ExitCode = 1, Error = "error: failed retrieving file" };
        var dienst = Dienst();

        await dienst.ZyklusAsync();
        var zustand = _store.Load();
        Assert.Equal((1, 0), (zustand.FehlversucheInSerie, zustand.Wartend.Count));
        // The retry time lies 5 to 7.5 minutes after the failure.
        Assert.InRange(zustand.NaechsterVersuchAbUtc!.Value - _jetzt.UtcDateTime, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(7.5));
        Assert.StartsWith("Herunterladen von prisavan10 fehlgeschlagen — nächster Versuch ab", zustand.LetzterFehler);

        var bisher = _aufrufe.Count;
        _jetzt = _jetzt.AddMinutes(2);
        await dienst.ZyklusAsync();
        // Two minutes later the retry time is not reached, so the cycle runs no command at all.
        Assert.Equal(bisher, _aufrufe.Count);

        _pacman.Remove("/usr/bin/sudo pacman -Sw --noconfirm prisavan10");
        // Jumps exactly to the stored retry time, converted to the test's offset; the download now
        // gets the default result.
        _jetzt = new DateTimeOffset(zustand.NaechsterVersuchAbUtc.Value).ToOffset(_jetzt.Offset);
        await dienst.ZyklusAsync();
        zustand = _store.Load();
        Assert.Equal("10.2-1", zustand.Wartend["prisavan10"]);
        Assert.Equal("wartet auf das Einspielfenster 06:00–09:00", zustand.RolloutHinweis);
    }
}
