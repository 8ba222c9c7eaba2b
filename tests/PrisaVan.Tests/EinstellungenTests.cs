/*
 * Tests the configuration service against a JSON file in a temporary folder. It covers creating
 * the file with defaults when it is missing, reading and migrating an existing file, locking saves
 * while the file cannot be parsed, and keeping the role fixed when started as client. Each test
 * builds a fresh service through Starte, so the only thing a test touches is its own folder. The
 * last test calls the static role reader directly, which takes the role from the file's Role value
 * and, in one case shown, from a marker file.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

/// <summary>prisavan.json: anlegen, lesen und migrieren, defekte Datei, Rolle.</summary>
public sealed class EinstellungenTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty temporary
    /// folder, and Dispose removes that folder recursively.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("prisavan-config-").FullName;
    private string Datei => Path.Combine(_ordner, "prisavan.json");

    /// <summary>
    /// The default role is Server. Passing Client lets the role-pinning test start the service as a
    /// client on the same file.
    /// </summary>
    private ConfigService Starte(AppRolle rolle = AppRolle.Server) =>
        new(NullLogger<ConfigService>.Instance, Datei, rolle);

    public void Dispose() => Directory.Delete(_ordner, true);

    [Fact]
    public void Fehlende_Datei_wird_mit_Vorgaben_angelegt()
    {
        using var dienst = Starte();

        // Reads the file straight from disk rather than through the service, which proves the
        // defaults were written and not just held in memory.
        var gelesen = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(Datei))!;
        Assert.True(gelesen.DruckportsNurLan);
        Assert.True(gelesen.PrintServer);
        Assert.False(string.IsNullOrEmpty(gelesen.SystemId));
        // Addimat is stored as a string, so its default is compared as the text false.
        Assert.Equal("false", gelesen.Addimat);
        Assert.False(dienst.SpeichernGesperrt);
    }

    [Fact]
    public void Vorhandene_Datei_wird_gelesen_und_migriert_zurueckgeschrieben()
    {
        // A non-local TargetServerUrl goes in. The assertions show that loading replaces it with
        // the loopback HTTPS address and writes that value back to the file, while SystemId
        // survives.
        File.WriteAllText(Datei, """{ "SystemId": "box-1", "IsLocalServer": true, "TargetServerUrl": "https://anders" }""");

        using var dienst = Starte();

        Assert.Equal("box-1", dienst.CurrentConfig.SystemId);
        Assert.Equal("https://127.0.0.1", dienst.CurrentConfig.TargetServerUrl);
        // A field missing from the file comes back as false.
        Assert.False(dienst.CurrentConfig.AllowAppInstall);
        Assert.Contains("https://127.0.0.1", File.ReadAllText(Datei));
    }

    [Fact]
    public void Defekte_Datei_wird_gesichert_und_sperrt_das_Speichern_bis_sie_lesbar_ist()
    {
        // Invalid JSON makes the service keep a copy of the broken content and lock saving, so
        // defaults never overwrite the unreadable file.
        File.WriteAllText(Datei, "{ kaputt");

        using var dienst = Starte();

        Assert.True(dienst.SpeichernGesperrt);
        Assert.Equal("{ kaputt", File.ReadAllText(dienst.DefektSicherung!));
        // TrySave reports the lock by returning false, and the file content stays unchanged.
        Assert.False(dienst.TrySave(dienst.CurrentConfig));
        Assert.Equal("{ kaputt", File.ReadAllText(Datei));

        // Once the file parses again, Neuladen lifts the lock and takes over the new values
        // without restarting the service.
        File.WriteAllText(Datei, """{ "SystemId": "box-2" }""");
        dienst.Neuladen();
        Assert.False(dienst.SpeichernGesperrt);
        Assert.Equal("box-2", dienst.CurrentConfig.SystemId);
    }

    [Fact]
    public void Als_Client_gestartet_wird_die_Rolle_festgeschrieben()
    {
        File.WriteAllText(Datei, """{ "SystemId": "box-3" }""");

        using var dienst = Starte(AppRolle.Client);
        // Even an explicit Update to server is written out as client, because the role the service
        // was started with wins.
        dienst.Update(c => c.Role = "server");

        Assert.Equal("client", JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(Datei))!.Role);
    }

    [Fact]
    public void Rolle_aus_Datei_oder_Client_Marke()
    {
        var marke = Path.Combine(_ordner, "installed-version.txt");

        // The value is accepted with surrounding spaces and in a different letter case, and it
        // yields no warning.
        File.WriteAllText(Datei, """{ "Role": " Client " }""");
        Assert.Equal(AppRolle.Client, AppRolleLeser.Lies(Datei, marke, out var warnung, out _));
        Assert.Null(warnung);

        // An unknown role falls back to Server with a warning. Without the marker file, this is
        // not flagged as an error.
        File.WriteAllText(Datei, """{ "Role": "kasse" }""");
        Assert.Equal(AppRolle.Server, AppRolleLeser.Lies(Datei, marke, out warnung, out var fehler));
        Assert.NotNull(warnung);
        Assert.False(fehler);

        // Once the marker file exists, the same unknown role resolves to Client and the error flag
        // is set.
        File.WriteAllText(marke, "1.0");
        Assert.Equal(AppRolle.Client, AppRolleLeser.Lies(Datei, marke, out warnung, out fehler));
        Assert.True(fehler);
    }
}
