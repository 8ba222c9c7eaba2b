namespace PrisaVan.Interfaces;

/// <summary>
/// Installation des Kassensystems vom Live-System aus.
/// </summary>
public interface ISystemInstallService
{
    /// <summary>Installationslaufwerk und ob darauf schon ein Kassensystem liegt.</summary>
    InstallDriveInfo GetInstallInfo();

    /// <summary>Installiert das System; liefert die Protokollzeilen.</summary>
    IObservable<string> InstallSystem(bool force, bool i915);
}
