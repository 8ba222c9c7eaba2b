using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Hält die Standort-CA und das TLS-Serverzertifikat der Box bereit. Schlüssel und CSR entstehen
/// hier, signiert wird vom Kern (<see cref="LocalPkiCoreClient"/>). Die Dateien liegen unter
/// <c>tls/current</c>: <c>ca.crt</c>, <c>server.crt</c>, <c>server.key</c> und
/// <c>metadata.json</c>. Erneuert wird vor dem Ablauf, bei einer anderen CA und wenn sich die
/// Namen der Box ändern — beim Start und danach stündlich.
/// </summary>
public sealed class LocalPkiService : BackgroundService
{
    internal static readonly TimeSpan Intervall = TimeSpan.FromHours(1);

    /// <summary>Pause nach einem Fehler, der kein Anlauf des Kerns ist.</summary>
    internal static readonly TimeSpan Fehlerpause = TimeSpan.FromMinutes(15);

    /// <summary>Höchstens so lange vor dem Ablauf wird erneuert (bei kurzen Laufzeiten ein Drittel).</summary>
    internal static readonly TimeSpan ErneuernVorAblauf = TimeSpan.FromDays(30);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly IConfigService _config;
    private readonly LocalPkiCoreClient _kern;
    private readonly ILogger<LocalPkiService> _logger;
    private readonly string? _tlsOrdner;
    private readonly SemaphoreSlim _sperre = new(1, 1);
    private readonly LocalPkiAbgleichMeldung _meldung = new();
    private LocalPkiStatus? _status;
    private CoreLocalPkiStatus? _kernStand;
    private bool _caWechsel;

    public LocalPkiService(IConfigService config, LocalPkiCoreClient kern, ILogger<LocalPkiService> logger)
        : this(config, kern, logger, null)
    {
    }

    /// <param name="tlsOrdner">Statt <see cref="AppPaths.TlsDir"/> (Tests).</param>
    internal LocalPkiService(IConfigService config, LocalPkiCoreClient kern, ILogger<LocalPkiService> logger, string? tlsOrdner)
    {
        _config = config;
        _kern = kern;
        _logger = logger;
        _tlsOrdner = tlsOrdner;
    }

    private string TlsOrdner => _tlsOrdner ?? AppPaths.TlsDir;
    private string Aktuell => Path.Combine(TlsOrdner, "current");

    /// <summary>Die lokale Classic-CA (aus der Zeit vor zenrono-next) samt Schlüssel.</summary>
    private string ClassicOrdner => Path.Combine(TlsOrdner, "classic");

    /// <summary>Die beim Freeze gesicherte Classic-CA, die Schritt 8 in den Kern übernimmt.</summary>
    private string SicherungsOrdner => Path.Combine(TlsOrdner, "classic-sicherung");

    /// <summary>Der Stand des letzten Abgleichs; vor dem ersten der Stand der Dateien.</summary>
    public LocalPkiStatus Status => _status ??= StatusBilden(null, null);

    /// <summary>Das CA-Zertifikat in Kraft als PEM; null, solange keines geschrieben ist.</summary>
    public string? GetCaCertificatePem()
    {
        var pfad = Path.Combine(Aktuell, "ca.crt");
        return File.Exists(pfad) ? File.ReadAllText(pfad) : null;
    }

    /// <summary>Gleicht sofort ab; ein Fehlschlag steht mit Grund im zurückgegebenen Status.</summary>
    public async Task<LocalPkiStatus> EnsureNowAsync(CancellationToken ct)
    {
        await AbgleichenAsync(ct);
        return Status;
    }

    /// <summary>
    /// Freeze: prüft die lokale Classic-CA (Zertifikat und Schlüssel gehören zusammen, die CA ist
    /// noch gültig) und sichert sie für die Übernahme in Schritt 8. Ohne Classic-CA gibt es nichts
    /// zu sichern.
    /// </summary>
    public Task PrepareClassicMigrationAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var classic = ClassicLesen(ClassicOrdner);
        if (classic is null)
        {
            _logger.LogInformation("Lokale PKI: keine Classic-CA unter {Ordner} — nichts zu sichern", ClassicOrdner);
            return Task.CompletedTask;
        }

        var (caPem, schluesselPem) = classic.Value;
        X509Certificate2 gelesen;
        try
        {
            gelesen = X509Certificate2.CreateFromPem(caPem, schluesselPem);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            throw new InvalidOperationException($"Die Classic-CA unter {ClassicOrdner} ist nicht lesbar oder ihr Schlüssel passt nicht: {ex.Message}", ex);
        }
        using (var ca = gelesen)
        {
            if (ca.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault() is not { CertificateAuthority: true })
                throw new InvalidOperationException("Die Classic-CA unter " + ClassicOrdner + " ist kein CA-Zertifikat.");
            if (ca.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
                throw new InvalidOperationException($"Die Classic-CA ist am {ca.NotAfter.ToUniversalTime():yyyy-MM-dd} abgelaufen.");
        }

        Directory.CreateDirectory(SicherungsOrdner);
        Schreiben(Path.Combine(SicherungsOrdner, "ca.key"), schluesselPem, geheim: true);
        Schreiben(Path.Combine(SicherungsOrdner, "ca.crt"), caPem);
        _logger.LogInformation("Lokale PKI: Classic-CA geprüft und nach {Ordner} gesichert", SicherungsOrdner);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Schritt 8: übernimmt die gesicherte Classic-CA in die Standort-PKI des Kerns (eine vorhandene
    /// Standort-CA gewinnt) und stellt das Serverzertifikat danach auf die CA in Kraft um. Ohne
    /// Classic-CA wird nur sichergestellt. Fehler des Kerns gehen an den Aufrufer, der wiederholt.
    /// </summary>
    public async Task<CoreImportResult> ImportClassicIntoNextAsync(CancellationToken ct)
    {
        var siteId = SiteId(_config.CurrentConfig);
        var classic = ClassicLesen(SicherungsOrdner) ?? ClassicLesen(ClassicOrdner);
        CoreImportResult ergebnis;
        if (classic is null)
        {
            _logger.LogInformation("Lokale PKI: keine Classic-CA zu übernehmen — Standort-CA nur sichergestellt");
            ergebnis = new CoreImportResult(false, false, await _kern.EnsureAsync(siteId, ct));
        }
        else
        {
            ergebnis = await _kern.ImportClassicAsync(siteId, classic.Value.CaPem, classic.Value.SchluesselPem, ct);
        }

        _kernStand = ergebnis.Status;
        if (ergebnis.CaChanged)
        {
            _caWechsel = true;
            _logger.LogWarning("Lokale PKI: eine vorhandene Standort-CA hat gewonnen — Endgeräte müssen dem CA-Wechsel zustimmen");
        }
        await AbgleichenAsync(ct);
        return ergebnis;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var fehlschlag = await AbgleichenAsync(stoppingToken);
            var pause = fehlschlag is null ? Intervall
                : fehlschlag.Value.KernNochNichtDa ? LocalPkiAbgleichMeldung.KurzePause
                : Fehlerpause;
            try
            {
                await Task.Delay(pause, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Ein Abgleich zur Zeit. Gibt bei einem Fehlschlag dessen Einordnung zurück (null bei Erfolg);
    /// der Grund steht dann im Status.
    /// </summary>
    private async Task<LocalPkiAbgleichMeldung.Einordnung?> AbgleichenAsync(CancellationToken ct)
    {
        await _sperre.WaitAsync(ct);
        try
        {
            await AbgleichAsync(ct);
            _meldung.Erfolg();
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var einordnung = _meldung.Fehlschlag(ex, DateTime.UtcNow);
            if (einordnung.KernNochNichtDa)
                _logger.Log(einordnung.Stufe, "Lokale PKI: ZenronoCore noch nicht bereit ({Meldung}) — neuer Versuch in Kürze", ex.Message);
            else
                _logger.Log(einordnung.Stufe, ex, "Lokale PKI: Abgleich fehlgeschlagen");
            var stand = DateiStandLesen();
            _status = StatusBilden(
                $"Abgleich mit ZenronoCore fehlgeschlagen: {ex.Message}",
                ErneuerungsGrund(stand.Meta, stand.Fehler, stand.ServerAbUtc, null, null, DateTime.UtcNow) is not null);
            return einordnung;
        }
        finally
        {
            _sperre.Release();
        }
    }

    private async Task AbgleichAsync(CancellationToken ct)
    {
        var config = _config.CurrentConfig;
        var kern = await _kern.EnsureAsync(SiteId(config), ct);
        _kernStand = kern;
        if (!kern.Exists)
            throw new InvalidOperationException("ZenronoCore meldet keine Standort-CA.");

        var stand = DateiStandLesen();
        // Die CA auf der Platte zählt für die Namensbeschränkung nur, wenn sie die des Kerns ist.
        using var ca = stand.Fehler is null && stand.Meta is not null
                       && Normiert(stand.Meta.CaFingerprintSha256) == Normiert(kern.CaFingerprintSha256)
            ? X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(Aktuell, "ca.crt")))
            : null;
        var namen = LocalPkiNamePolicy.FuerStandortCa(LocalPkiNames.Discover(config.SystemId), kern.NameConstrained, ca);

        var grund = ErneuerungsGrund(stand.Meta, stand.Fehler, stand.ServerAbUtc, kern, namen, DateTime.UtcNow);
        if (grund is not null)
        {
            _logger.LogInformation("Lokale PKI: Serverzertifikat wird erneuert ({Grund})", grund);
            await ErneuernAsync(kern, namen, stand.Meta, ct);
        }
        _status = StatusBilden(null, false);
    }

    /// <summary>
    /// Die Erneuerungsentscheidung: ein Grund oder null. Ohne Kernstand und Namen (Kern nicht
    /// erreichbar) zählen nur die Dateien und der Ablauf.
    /// </summary>
    internal static string? ErneuerungsGrund(
        LocalPkiMetadata? meta,
        string? dateiFehler,
        DateTime? serverAbUtc,
        CoreLocalPkiStatus? kern,
        LocalPkiNames? namen,
        DateTime jetztUtc)
    {
        if (meta is null)
            return "noch kein Zertifikat";
        if (dateiFehler is not null)
            return dateiFehler;

        var laufzeit = meta.ServerExpiresAtUtc - (serverAbUtc ?? meta.ServerExpiresAtUtc);
        var vorlauf = laufzeit / 3 < ErneuernVorAblauf ? laufzeit / 3 : ErneuernVorAblauf;
        if (meta.ServerExpiresAtUtc - jetztUtc <= vorlauf)
            return $"läuft am {meta.ServerExpiresAtUtc:yyyy-MM-dd HH:mm} UTC ab";

        if (kern is not null)
        {
            if (Normiert(kern.CaFingerprintSha256) != Normiert(meta.CaFingerprintSha256))
                return "andere Standort-CA";
            if (!string.IsNullOrEmpty(kern.GenerationId) && kern.GenerationId != meta.GenerationId)
                return "neue CA-Generation";
        }

        if (namen is not null
            && (!string.Equals(namen.PrimaryAddress, meta.PrimaryAddress, StringComparison.OrdinalIgnoreCase)
                || !namen.All.SequenceEqual(meta.SubjectAlternativeNames, StringComparer.OrdinalIgnoreCase)))
            return $"Namen geändert: {string.Join(", ", namen.All)}";

        return null;
    }

    private async Task ErneuernAsync(CoreLocalPkiStatus kern, LocalPkiNames namen, LocalPkiMetadata? alt, CancellationToken ct)
    {
        using var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var csrPem = CsrErstellen(schluessel, namen);
        var signiert = await _kern.SignAsync(csrPem, ct);

        using var server = X509Certificate2.CreateFromPem(signiert.CertificatePem);
        using var ca = X509Certificate2.CreateFromPem(signiert.CaCertificatePem);
        if (server.GetECDsaPublicKey()?.ExportSubjectPublicKeyInfo() is not { } spki
            || !spki.AsSpan().SequenceEqual(schluessel.ExportSubjectPublicKeyInfo()))
            throw new InvalidOperationException("ZenronoCore lieferte ein Serverzertifikat zu einem fremden Schlüssel.");
        KettePruefen(server, ca);

        var caFingerabdruck = Fingerabdruck(ca);
        if (alt is not null && !string.IsNullOrEmpty(alt.CaFingerprintSha256)
            && Normiert(alt.CaFingerprintSha256) != caFingerabdruck)
        {
            _caWechsel = true;
            _logger.LogWarning("Lokale PKI: die Standort-CA hat gewechselt ({Alt} → {Neu}) — Endgeräte müssen dem Wechsel zustimmen",
                alt.CaFingerprintSha256, caFingerabdruck);
        }

        var meta = new LocalPkiMetadata
        {
            GenerationId = signiert.GenerationId,
            Origin = kern.Origin ?? string.Empty,
            CaFingerprintSha256 = caFingerabdruck,
            ServerFingerprintSha256 = Fingerabdruck(server),
            SubjectAlternativeNames = namen.All,
            PrimaryAddress = namen.PrimaryAddress,
            CaExpiresAtUtc = ca.NotAfter.ToUniversalTime(),
            ServerExpiresAtUtc = server.NotAfter.ToUniversalTime(),
            LanAddress = namen.LanAddresses.FirstOrDefault(),
        };

        // Die Metadaten zuletzt: bricht das Schreiben ab, passen die Fingerabdrücke nicht mehr und
        // der nächste Abgleich erneuert.
        Directory.CreateDirectory(Aktuell);
        Schreiben(Path.Combine(Aktuell, "server.key"), schluessel.ExportPkcs8PrivateKeyPem(), geheim: true);
        Schreiben(Path.Combine(Aktuell, "server.crt"), server.ExportCertificatePem() + "\n");
        Schreiben(Path.Combine(Aktuell, "ca.crt"), ca.ExportCertificatePem() + "\n");
        Schreiben(Path.Combine(Aktuell, "metadata.json"), JsonSerializer.Serialize(meta, Json));
        _logger.LogInformation("Lokale PKI: Serverzertifikat {Fingerabdruck} für {Namen} gültig bis {Ablauf:u}",
            meta.ServerFingerprintSha256, string.Join(", ", meta.SubjectAlternativeNames), meta.ServerExpiresAtUtc);
    }

    internal static string CsrErstellen(ECDsa schluessel, LocalPkiNames namen)
    {
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName(namen.PrimaryAddress);
        var anfrage = new CertificateRequest(name.Build(), schluessel, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var dns in namen.DnsNames)
            san.AddDnsName(dns);
        foreach (var ip in namen.IpAddresses)
            san.AddIpAddress(ip);
        anfrage.CertificateExtensions.Add(san.Build());
        anfrage.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return anfrage.CreateSigningRequestPem();
    }

    /// <summary>Das Serverzertifikat muss sich bis zur gelieferten CA zurückverfolgen lassen.</summary>
    private static void KettePruefen(X509Certificate2 server, X509Certificate2 ca)
    {
        using var kette = new X509Chain();
        kette.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        kette.ChainPolicy.CustomTrustStore.Add(ca);
        kette.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!kette.Build(server))
            throw new InvalidOperationException("Das Serverzertifikat des Kerns passt nicht zur Standort-CA: "
                + string.Join("; ", kette.ChainStatus.Select(s => s.StatusInformation.Trim())));
    }

    private readonly record struct DateiStand(LocalPkiMetadata? Meta, string? Fehler, DateTime? ServerAbUtc);

    /// <summary>
    /// Liest Metadaten und Dateien; <c>Fehler</c> nennt, was nicht zusammenpasst (fehlende Datei,
    /// anderer Fingerabdruck).
    /// </summary>
    private DateiStand DateiStandLesen()
    {
        LocalPkiMetadata? meta;
        try
        {
            var pfad = Path.Combine(Aktuell, "metadata.json");
            meta = File.Exists(pfad) ? JsonSerializer.Deserialize<LocalPkiMetadata>(File.ReadAllText(pfad)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new DateiStand(null, $"metadata.json nicht lesbar: {ex.Message}", null);
        }
        if (meta is null)
            return new DateiStand(null, "keine metadata.json", null);

        try
        {
            if (!File.Exists(Path.Combine(Aktuell, "server.key")))
                return new DateiStand(meta, "server.key fehlt", null);
            using var ca = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(Aktuell, "ca.crt")));
            using var server = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(Aktuell, "server.crt")));
            var fehler = Fingerabdruck(ca) != Normiert(meta.CaFingerprintSha256) ? "ca.crt passt nicht zu den Metadaten"
                : Fingerabdruck(server) != Normiert(meta.ServerFingerprintSha256) ? "server.crt passt nicht zu den Metadaten"
                : null;
            return new DateiStand(meta, fehler, server.NotBefore.ToUniversalTime());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return new DateiStand(meta, $"Zertifikatsdateien nicht lesbar: {ex.Message}", null);
        }
    }

    private LocalPkiStatus StatusBilden(string? fehler, bool? erneuerungFaellig)
    {
        var stand = DateiStandLesen();
        var meta = stand.Meta;
        var jetzt = DateTime.UtcNow;
        var bereit = meta is not null && stand.Fehler is null && meta.ServerExpiresAtUtc > jetzt && meta.CaExpiresAtUtc > jetzt;
        var grundNichtBereit = stand.Fehler ?? (meta is null ? "Die Standort-CA ist noch nicht eingerichtet." : "Das Serverzertifikat ist abgelaufen.");
        var modus = meta is not null ? "next" : ClassicLesen(ClassicOrdner) is not null ? "classic" : "none";
        return new LocalPkiStatus(
            Ready: bereit,
            Mode: modus,
            SiteId: SiteId(_config.CurrentConfig),
            GenerationId: meta?.GenerationId ?? string.Empty,
            Origin: meta?.Origin ?? string.Empty,
            CaFingerprintSha256: meta?.CaFingerprintSha256,
            ServerFingerprintSha256: meta?.ServerFingerprintSha256,
            CaExpiresAtUtc: meta?.CaExpiresAtUtc,
            ServerExpiresAtUtc: meta?.ServerExpiresAtUtc,
            PrimaryAddress: meta?.PrimaryAddress,
            SubjectAlternativeNames: meta?.SubjectAlternativeNames ?? [],
            LanAddress: meta?.LanAddress,
            RenewalDue: erneuerungFaellig ?? ErneuerungsGrund(meta, stand.Fehler, stand.ServerAbUtc, null, null, jetzt) is not null,
            CaRolloverWarning: _kernStand?.RolloverWarning ?? false,
            CaChangeRequiresConfirmation: _caWechsel,
            Error: bereit ? fehler : fehler ?? grundNichtBereit);
    }

    /// <summary>Der Standort ist der Betrieb der Lizenz (Datenbankname), ohne Lizenz die Box selbst.</summary>
    private static string SiteId(AppConfig config) =>
        string.IsNullOrWhiteSpace(config.DatabaseName) ? config.SystemId : config.DatabaseName.Trim();

    private static (string CaPem, string SchluesselPem)? ClassicLesen(string ordner)
    {
        var ca = Path.Combine(ordner, "ca.crt");
        var schluessel = Path.Combine(ordner, "ca.key");
        return File.Exists(ca) && File.Exists(schluessel) ? (File.ReadAllText(ca), File.ReadAllText(schluessel)) : null;
    }

    /// <summary>Neu anlegen und umbenennen, damit kein Leser eine halbe Datei sieht; Schlüssel nur für den Dienst lesbar.</summary>
    private static void Schreiben(string pfad, string inhalt, bool geheim = false)
    {
        var neu = pfad + ".neu";
        File.Delete(neu);
        var optionen = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (geheim && !OperatingSystem.IsWindows())
            optionen.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var datei = new StreamWriter(neu, new System.Text.UTF8Encoding(false), optionen))
            datei.Write(inhalt);
        File.Move(neu, pfad, overwrite: true);
    }

    internal static string Fingerabdruck(X509Certificate2 zertifikat) =>
        Convert.ToHexStringLower(SHA256.HashData(zertifikat.RawData));

    private static string Normiert(string? fingerabdruck) =>
        (fingerabdruck ?? string.Empty).Replace(":", string.Empty).ToLowerInvariant();
}
