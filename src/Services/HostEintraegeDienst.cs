namespace PrisaVan.Services;

using PrisaVan.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Hält beim Start die Namenseinträge der Box in der hosts-Datei: den eigenen Namen
/// <c>zenrono-&lt;SystemId&gt;.local</c> (Hauptname des Zertifikats der lokalen PKI, den sonst
/// nichts auflöst) auf 127.0.0.1. Eigene Zeilen tragen <see cref="Kennung"/>; nur sie werden
/// ersetzt, alle anderen Zeilen bleiben, wie sie sind.
/// </summary>
public sealed class HostEintraegeDienst : BackgroundService
{
    public const string HostsDatei = "/etc/hosts";

    /// <summary>Kommentar am Ende jeder Zeile, die dieser Dienst führt.</summary>
    internal const string Kennung = "# prisavan";

    private readonly ILogger<HostEintraegeDienst> _logger;
    private readonly IConfigService _configService;
    private readonly IOsToolsService _osTools;
    private readonly string _hostsDatei;

    public HostEintraegeDienst(ILogger<HostEintraegeDienst> logger, IConfigService configService, IOsToolsService osTools)
        : this(logger, configService, osTools, HostsDatei)
    {
    }

    internal HostEintraegeDienst(ILogger<HostEintraegeDienst> logger, IConfigService configService,
        IOsToolsService osTools, string hostsDatei)
    {
        _logger = logger;
        _configService = configService;
        _osTools = osTools;
        _hostsDatei = hostsDatei;
    }

    /// <summary>Die Einträge dieser Box; ohne SystemId keiner.</summary>
    internal static IReadOnlyList<HostEintrag> Eintraege(string? systemId) =>
        string.IsNullOrWhiteSpace(systemId)
            ? []
            // Derselbe Name wie in LocalPkiNames.Discover.
            : [new HostEintrag($"zenrono-{systemId.Trim().ToLowerInvariant()}.local", "127.0.0.1")];

    /// <summary>
    /// Neuer Inhalt mit genau <paramref name="eintraege"/> als eigenen Zeilen — an der Stelle der
    /// ersten bisherigen eigenen Zeile, sonst am Ende; <c>null</c>, wenn sich nichts ändert.
    /// </summary>
    internal static string? Abgleichen(string hosts, IReadOnlyList<HostEintrag> eintraege)
    {
        var zeilen = hosts.Split('\n').ToList();
        if (hosts.EndsWith('\n')) zeilen.RemoveAt(zeilen.Count - 1);
        if (hosts.Length == 0) zeilen.Clear();

        static bool Eigene(string z) => z.TrimEnd().EndsWith(Kennung, StringComparison.Ordinal);
        var stelle = zeilen.FindIndex(Eigene);
        zeilen.RemoveAll(Eigene);
        zeilen.InsertRange(stelle < 0 ? zeilen.Count : stelle,
            eintraege.Select(e => $"{e.Ip}\t{e.Name}\t{Kennung}"));

        var neu = zeilen.Count == 0 ? string.Empty : string.Join('\n', zeilen) + "\n";
        return neu == hosts ? null : neu;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            var eintraege = Eintraege(_configService.CurrentConfig.SystemId);
            var bisher = File.Exists(_hostsDatei) ? await File.ReadAllTextAsync(_hostsDatei, stoppingToken) : string.Empty;
            var neu = Abgleichen(bisher, eintraege);
            if (neu is null)
            {
                _logger.LogDebug("Host-Einträge in {Datei} sind aktuell", _hostsDatei);
                return;
            }
            if (await _osTools.WriteFileAsRootAsync(_hostsDatei, neu))
                _logger.LogInformation("Host-Einträge in {Datei} geschrieben: {Eintraege}", _hostsDatei,
                    string.Join(", ", eintraege.Select(e => $"{e.Name} -> {e.Ip}")));
            else
                _logger.LogWarning("Host-Einträge: {Datei} ließ sich nicht schreiben", _hostsDatei);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Host-Einträge: {Datei} nicht lesbar", _hostsDatei);
        }
    }
}
