/*
 * Collects what a box reports about itself: versions, install and license flags, config write lock
 * and backup, printers, TSE, free space, system status, update, rest period, TLS anchor, app
 * config, watchdog, services, replication watcher, hardware agent data, capabilities, display key
 * and network addresses. Nested infos are nullable and stay null when not filled, while lists and
 * AppConfig start empty.
 */
using System.Text.Json.Serialization;

namespace PrisaVan.Models
{
    public class SystemInfo
    {
        public int Version { get; set; }
        public bool IsPrisaVan10Installed { get; set; }
        public string PackageVersion { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true unless set otherwise.
        /// </summary>
        public bool IsArchLinux { get; set; } = true;
        public bool CardReader { get; set; }
        public bool IsIso { get; set; }
        public bool HasLicense { get; set; }
        public bool ConfigSchreibsperre { get; set; }
        public string? ConfigSicherung { get; set; }
        public List<string> Printers { get; set; } = new();
        public TseStatus? Tse { get; set; }
        public double FreeSpace { get; set; }
        public bool TtydEnabled { get; set; }
        public SystemStatus? Status { get; set; }
        public ApplianceUpdateInfo? Update { get; set; }
        public BetriebsruheInfo? Betriebsruhe { get; set; }
        public TlsAnkerInfo? TlsAnker { get; set; }
        public AppConfig AppConfig { get; set; } = new AppConfig();
        public HardwareWatchdogInfo? Watchdog { get; set; }
        public DienstZustandInfo? Dienste { get; set; }
        public ReplikationsWaechterInfo? Replikation { get; set; }
        public string ZenronoWebLocalVersion { get; set; } = string.Empty;
        public string ZenronoNextLocalVersion { get; set; } = string.Empty;
        public string ZenronoWebServerVersion { get; set; } = string.Empty;
        public string ZVTVersion { get; set; } = string.Empty;
        /// <summary>
        /// Text defaults are TseLevel "none" and HardwareAgentZustand "Unkonfiguriert".
        /// </summary>
        public string TseLevel { get; set; } = "none";
        public bool SecondDisplayEnabled { get; set; }
        public string HardwareAgentZustand { get; set; } = "Unkonfiguriert";
        public bool HardwareAgentConnected { get; set; }
        public string? HardwareAgentCloudUrl { get; set; }
        public List<string> Capabilities { get; set; } = new();
        public bool HardwareAgentGesperrt { get; set; }
        public string DisplayKey { get; set; } = string.Empty;
        public List<SystemInfoIP> IP { get; set; } = new();
    }

    public class SystemInfoIP
    {
        /// <summary>
        /// One entry per interface address; IsLan marks whether it belongs to a LAN interface.
        /// </summary>
        public bool IsLan { get; set; }
        public string Interface { get; set; } = string.Empty;
        public string IP { get; set; } = string.Empty;
    }
}
