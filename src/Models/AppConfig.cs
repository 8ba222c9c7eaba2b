using System.Text.Json.Serialization;
using PrisaVan.Services;
using PrisaVan.Services.HardwareAgent;
using PrisaVan.Services.Zielserver;

namespace PrisaVan.Models;

/// <summary>Die Einstellungen der Box, wie sie in prisavan.json stehen.</summary>
public class AppConfig
{
    // ---- Identitaet und Rolle ----

    /// <summary>Feste Kennung dieser Box; wird beim Laden angelegt, wenn sie fehlt.</summary>
    public string SystemId { get; set; } = string.Empty;

    /// <summary>
    /// Rolle "server" oder "client"; null: nicht ausdruecklich gesetzt (gilt als server). Ein
    /// fehlender Wert wird nicht geschrieben, damit die Datei keine Rolle vortaeuscht.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Role { get; set; }

    /// <summary>OnlineName der Lizenz; daraus entstehen die lokalen Datenbanknamen (z. B. "&lt;name&gt;_maindb").</summary>
    public string? DatabaseName { get; set; }

    /// <summary>Lizenzschluessel der Box.</summary>
    public string? LicenseKey { get; set; }

    // ---- Kassen-Server ----

    /// <summary>Adresse des Kassen-Servers (Zielserver); bei einem lokalen Server https://127.0.0.1.</summary>
    public string? TargetServerUrl { get; set; }

    /// <summary>Diese Box ist selbst der Kassen-Server.</summary>
    public bool IsLocalServer { get; set; }

    /// <summary>Ein entfernter Kassen-Server ist eingetragen.</summary>
    public bool IsTargetServer { get; set; }

    /// <summary>Bestaetigte CA des Kassen-Servers; null: kein Pin.</summary>
    public ZielserverPin? ZielserverPin { get; set; }

    /// <summary>Gewaehltes Kassen-Frontend ("dikasweb" oder "dikasnext"); leer gilt als dikasweb.</summary>
    public string? ServerService { get; set; }

    /// <summary>Systeminstallation erlaubt (nur im ISO-Start).</summary>
    public bool AllowSystemInstall { get; set; }

    /// <summary>App-Installation erlaubt (nicht auf Server und nicht im ISO-Start).</summary>
    public bool AllowAppInstall { get; set; }

    // ---- Drucken ----

    /// <summary>Druck-Bruecke (TCP 9100-9112) eingeschaltet; wird beim Laden immer gesetzt.</summary>
    public bool PrintServer { get; set; } = true;

    /// <summary>Druckports nur aus den LAN-Netzen erreichbar; null wie false. Neue Dateien: true.</summary>
    public bool? DruckportsNurLan { get; set; }

    /// <summary>Die Windows-Drucker dieser Box (Kennung und Druckername).</summary>
    public List<WindowsPrinterEintrag> WindowsPrinters { get; set; } = new();

    /// <summary>Pfad zu SumatraPDF.exe; leer: mitgelieferte Fassung suchen.</summary>
    public string SumatraPfad { get; set; } = string.Empty;

    // ---- Netzwerk, Firewall, Replikation ----

    /// <summary>Gespeicherte USB/IP-Verbindungen.</summary>
    public List<UsbIpConnection> UsbIpConnections { get; set; } = new();

    /// <summary>VNC (TCP 5900) in der Firewall freigeben.</summary>
    public bool AllowVnc { get; set; }

    /// <summary>IP-Adressen der Sync-Server, die die Firewall durchlaesst.</summary>
    public List<string> SyncServer { get; set; } = new();

    /// <summary>Automatische Replikation mit LAN-Peers derselben Lizenz.</summary>
    public bool AutoSync { get; set; }

    /// <summary>Zuletzt bestaetigte LAN-Peers der automatischen Replikation.</summary>
    public List<AutoSyncPeer> AutoSyncPeers { get; set; } = new();

    // ---- CouchDB ----

    /// <summary>CouchDB-Admin-Passwort; leer: das alte Standard-Passwort.</summary>
    public string? CouchAdminPassword { get; set; }

    /// <summary>Neues Admin-Passwort, dessen Umstellung noch aussteht.</summary>
    public string? PendingCouchAdminPassword { get; set; }

    /// <summary>Schluessel fuer die lokale CouchDB-Anmeldung (local.ini).</summary>
    public string CouchLocalKey { get; set; } = string.Empty;

    // ---- Schankanlagen und Leser ----

    /// <summary>Die eingerichteten Schankanlagen.</summary>
    public List<SchankConfig> Schankanlagen { get; set; } = new();

    /// <summary>Gewuenschte Anzahl Schankanlagen; fehlende werden angelegt.</summary>
    public int SchankCount { get; set; }

    /// <summary>Addimat-Leser: "false" (aus), "auto", ein Geraetepfad (/dev/...) oder eine COM-Nummer.</summary>
    public string Addimat { get; set; } = "false";

    /// <summary>Kartennummern-Modus des PC/SC-Lesers (1: ohne die ersten Bytes).</summary>
    public int NfcMode { get; set; }

    /// <summary>PC/SC-Leser (pcscd) einschalten.</summary>
    public bool NfcPcsc { get; set; }

    /// <summary>Baltech-Leser eingeschaltet; wird beim ersten Einstecken gesetzt.</summary>
    public bool NfcBaltech { get; set; }

    /// <summary>Anschluss des Baltech-Lesers (COM-Name oder Geraetepfad); leer oder COM3: automatisch suchen.</summary>
    public string BaltechComport { get; set; } = string.Empty;

    // ---- Geraete-Bruecke und Hardware-Agent ----

    /// <summary>Einstellungen der Geraete-Bruecke.</summary>
    public DeviceBridgeConfig DeviceBridge { get; set; } = new();

    /// <summary>Master-Secret, aus dem mit dem DB-Namen die Geraete-Geheimnisse abgeleitet werden.</summary>
    public string? HardwareAgentMasterSecret { get; set; }

    /// <summary>Cloud-Adresse des Hardware-Agenten (https://&lt;mandant&gt;...).</summary>
    public string? AgentCloudUrl { get; set; }

    /// <summary>Geraetetoken aus der Kopplung; leer: keins.</summary>
    public string? AgentDeviceToken { get; set; }

    /// <summary>Freigegebene Cloud-Hosts (Muster wie "*.zenrono.de").</summary>
    public List<string> AgentAllowedHosts { get; set; } = new() { "*.zenrono.de" };

    /// <summary>Verbotene Cloud-Hosts; ab Werk die Demo- und Box-Namen.</summary>
    public List<string> AgentVerboteneHosts { get; set; } = new(AgentCloudUrlPruefung.StandardVerboten);

    /// <summary>Zeitpunkt (UTC), seit dem die Cloud das Geraet gesperrt hat.</summary>
    public DateTime? AgentGesperrtUtc { get; set; }

    /// <summary>Zeitpunkt (UTC), seit dem die Cloud das Geraetetoken abweist.</summary>
    public DateTime? AgentAbgewiesenUtc { get; set; }

    /// <summary>Adresse der lokalen WhatsApp-Bruecke.</summary>
    public string WhatsAppBridgeUrl { get; set; } = "http://127.0.0.1:3050";

    /// <summary>Datei mit AGENT_SECRET; leer: die Standard-Datei.</summary>
    public string? WhatsAppGeheimnisDatei { get; set; }

    /// <summary>Abstand der WhatsApp-Abholrunden in Sekunden (mindestens 5).</summary>
    public int WhatsAppAbfrageSekunden { get; set; } = 30;

    // ---- System ausschalten ----

    /// <summary>Taeglich ausschalten um "HH:MM"; leer: nie.</summary>
    public string? SystemAusUhrzeit { get; set; }

    /// <summary>Ausschalten auf dem Kassenserver ausdruecklich bestaetigt.</summary>
    public bool SystemAusKassenserverBestaetigt { get; set; }

    // ---- Updates ----

    /// <summary>Einstellungen des lokalen Auto-Updates.</summary>
    public AutoUpdateConfig AutoUpdate { get; set; } = new();

    /// <summary>Update-Kanal: "stable" oder "beta".</summary>
    public string UpdateChannel { get; set; } = "stable";

    /// <summary>Windows-Update-Agent eingeschaltet.</summary>
    public bool UpdateAgentEnabled { get; set; } = true;

    /// <summary>Basisadresse des Windows-Update-Feeds.</summary>
    public string UpdateFeedUrl { get; set; } = ChannelEndpoints.UpdateServerUrl;

    /// <summary>Adresse des Update-Schluessels; leer: die des Update-Servers.</summary>
    public string? UpdatePublicKeyUrl { get; set; }

    /// <summary>Beginn des Installationsfensters "HH:mm".</summary>
    public string? UpdateWindowStart { get; set; } = "02:00";

    /// <summary>Ende des Installationsfensters "HH:mm".</summary>
    public string? UpdateWindowEnd { get; set; } = "06:00";

    /// <summary>Komponenten-Updates unter Windows (nur im Beta-Kanal).</summary>
    public bool WindowsComponentUpdatesEnabled { get; set; }

    /// <summary>Basisadresse des Appliance-Update-Feeds; leer: kein Feed.</summary>
    public string? ApplianceUpdateFeedUrl { get; set; }
}
