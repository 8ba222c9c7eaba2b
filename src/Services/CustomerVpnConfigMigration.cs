namespace PrisaVan.Services;

/// <summary>
/// Entscheidet ueber die Umstellung der Kunden-VPN-Konfiguration auf den
/// Sync-Schluessel-Port und baut die Konfiguration fuer eine Testverbindung.
/// </summary>
public static class CustomerVpnConfigMigration
{
    /// <summary>
    /// Der feste Tunnel-Device-Name der Testverbindung.
    /// </summary>
    public const string ProbeDevice = "tunprobe";

    /// <summary>
    /// Port, den jede <c>remote</c>-Zeile tragen muss.
    /// </summary>
    public const string SyncKeyPort = "31195";

    /// <summary>
    /// OpenVPN prints this line once the tunnel is fully up; the match is ordinal and
    /// case-sensitive.
    /// </summary>
    private const string ProbeSuccessMarker = "Initialization Sequence Completed";

    /// <summary>
    /// Ob eine Kunden-VPN-Konfiguration noch umgestellt werden muss.
    /// </summary>
    public static bool NeedsSyncKeyMigration(string? conf)
    {
        // An empty or all-comment config is treated as nothing to migrate, not as broken.
        var lines = ActiveLines(conf);
        if (lines.Count == 0) return false;

        // Any one of these conditions forces migration: certificate auth present, no
        // auth-user-pass, persist-tun set, or a remote line without the sync port.
        if (lines.Any(l => IsDirective(l, "cert") || IsDirective(l, "key")))
            return true;
        if (!lines.Any(l => IsDirective(l, "auth-user-pass")))
            return true;
        if (lines.Any(l => IsDirective(l, "persist-tun")))
            return true;
        // The port must appear as its own space-separated token, so "remote host 31195 udp" passes
        // while "remote host:31195" does not.
        if (lines.Where(l => IsDirective(l, "remote")).Any(l =>
            !l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(SyncKeyPort)))
            return true;
        return false;
    }

    /// <summary>
    /// Die Migration braucht die Zugangsdaten des Ziels (Online-Name und
    /// Erstzugang).
    /// </summary>
    public static bool CanAttempt(string? onlineName, string? syncLink)
        => !string.IsNullOrWhiteSpace(onlineName) && !string.IsNullOrWhiteSpace(syncLink);

    /// <summary>
    /// Die Zugangsdatei: Online-Name und Erstzugang zeilenweise.
    /// </summary>
    public static string BuildCredentials(string onlineName, string syncLink)
        => onlineName + "\n" + syncLink + "\n";

    /// <summary>
    /// Prueft die Ausgabe von OpenVPN auf eine abgeschlossene Initialisierung.
    /// </summary>
    public static bool ProbeSucceeded(string? openVpnOutput)
        => openVpnOutput?.Contains(ProbeSuccessMarker, StringComparison.Ordinal) == true;

    /// <summary>
    /// Baut aus der Konfiguration des Ziels eine Konfiguration fuer die Testverbindung.
    /// </summary>
    /// <param name="targetConf">die aktuell verwendete Konfiguration</param>
    /// <param name="caPath">lokaler Server/CA-Pfad (<c>ca</c>, TLS-Verifikation)</param>
    /// <param name="credentialsPath">Zugangsdatei (<see cref="BuildCredentials"/>)</param>
    public static string? BuildProbeConfig(
        string? targetConf,
        string caPath,
        string credentialsPath)
    {
        var lines = new List<string>();
        // Device, CA and auth lines from the target are dropped so the probe's own values below
        // are the only ones present.
        foreach (var line in ActiveLines(targetConf))
        {
            if (IsDirective(line, "cert") || IsDirective(line, "key") ||
                IsDirective(line, "dev") || IsDirective(line, "ca") ||
                IsDirective(line, "auth-user-pass"))
                continue;
            lines.Add(line);
        }

        lines.Add("dev " + ProbeDevice);
        lines.Add("ca " + caPath);
        // route-nopull and ifconfig-noexec keep the probe from changing routes or interfaces on
        // the box while it tests.
        lines.Add("route-nopull");
        lines.Add("ifconfig-noexec");
        lines.Add("auth-nocache");
        // connect-retry-max 1 makes a failing probe end instead of retrying indefinitely.
        lines.Add("connect-retry-max 1");
        lines.Add("auth-user-pass " + credentialsPath);

        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// CRLF is normalised first so Windows-edited files split cleanly; lines starting with # or ;
    /// are comments to OpenVPN.
    /// </summary>
    private static List<string> ActiveLines(string? conf)
        => (conf ?? string.Empty)
            .Replace("\r\n", "\n")
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#') && !l.StartsWith(';'))
            .ToList();

    /// <summary>
    /// Matching requires the exact word or a following space or tab, so "key" does not match
    /// "keepalive" or "key-direction".
    /// </summary>
    private static bool IsDirective(string line, string directive)
        => line.Equals(directive, StringComparison.Ordinal) ||
           line.StartsWith(directive + " ", StringComparison.Ordinal) ||
           line.StartsWith(directive + "\t", StringComparison.Ordinal);
}
