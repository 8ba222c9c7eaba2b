using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>
/// Der Kassenserver auf der Box: Lizenz, Installation, Umstellung auf zenrono-next und Kassen-Proxy.
/// </summary>
public interface IZenronoService
{
    /// <summary>Lizenz zum Lizenzschlüssel vom Lizenzserver.</summary>
    Task<SystemLicense> GetLicenseAsync(string licenseKey);

    /// <summary>Installationsziel der Box ("dikasweb" oder "dikasnext").</summary>
    Task<string> GetInstallServerAsync();

    /// <summary>Richtet den Kassenserver für die Lizenz ein; liefert die Protokollzeilen.</summary>
    IObservable<string> StartServer(SystemLicense license, string licenseKey, string installServer);

    /// <summary>Startet eine Cloud-Demo unter der Demo-URL; liefert die Protokollzeilen.</summary>
    IObservable<string> StartCloudDemo(string demoUrl);

    /// <summary>Stellt die Box für die Lizenz auf zenrono-next um; liefert die Protokollzeilen.</summary>
    IObservable<string> ReconfigureForZenronoNext(SystemLicense license);

    /// <summary>Übernimmt die Lizenzserver-Einstellungen in die Konfiguration von zenrono-next.</summary>
    Task ApplyLicenseServerToZenronoNextAsync();

    /// <summary>Schaltet den Kassen-Proxy (nginx) auf den Zielport um.</summary>
    Task SwitchKasseProxyAsync(int targetPort);

    /// <summary>Gleicht den Kassen-Proxy beim Start mit dem gewählten Frontend ab.</summary>
    Task ReconcileKasseProxyAsync();

    /// <summary>Setzt eine vorübergehende Demo beim Start zurück.</summary>
    Task ResetTransientDemoOnBootAsync();

    /// <summary>Heilt den lokalen Server beim Start.</summary>
    Task HeileLokalenServerAsync();

    /// <summary>Gleicht den CouchDB-Local-Key in der Web-Konfiguration ab.</summary>
    Task GleicheCouchLocalKeyInWebConfigAbAsync();

    /// <summary>Stellt den ZVT-Dienst (dikaszvt) für das Frontend sicher; false, wenn er nicht bereit ist.</summary>
    Task<bool> DikaszvtSicherstellenAsync(string frontend);

    /// <summary>Schreibt die Test-Konfiguration (Secrets) von zenrono-next für den Probelauf.</summary>
    Task WriteZenronoNextTestConfigAsync(SystemLicense license);

    /// <summary>Schreibt die Overrides von zenrono-next, die auf die Testkopie zeigen.</summary>
    Task WriteZenronoNextTestOverridesAsync(IObserver<string> observer, string testPrefix, DateTime? kopieAngelegtAm, bool aufraeumen);

    /// <summary>Stellt die Overrides von zenrono-next auf den lizenzierten Stand zurück.</summary>
    Task RestoreZenronoNextOverridesAsync(IObserver<string> observer, SystemLicense license);

    /// <summary>Ob das Drop-in von dikasnext.service noch auf die Testkopie zeigt.</summary>
    Task<bool> IstTestDropinGesetztAsync();
}
