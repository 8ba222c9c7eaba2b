/*
 * Updates the dikasnext package and then refuses to continue unless it is installed and no older
 * than the repository version. Upgrade output lines go to the debug log, and the first "quit N"
 * line gives pacman's exit code. Every failed condition throws InvalidOperationException with a
 * user-facing message, while cancellation is rethrown unchanged. Progress reaches the user through
 * the meldung callback, at the start and on success.
 */
using System.Reactive.Linq;
using PrisaVan.Interfaces;
using PrisaVan.Services.AutoUpdate;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Stellt sicher, dass das Paket <c>dikasnext</c> installiert <b>und
/// auf dem neuesten Stand</b> ist, bevor es Arbeit bekommt.
/// </summary>
internal static class ZenronoNextAktuell
{
    private const string Paket = "dikasnext";

    /// <summary>
    /// Aktualisiert das Paket und prueft das Ergebnis gegen die Paketquelle.
    /// </summary>
    public static async Task SicherstellenAsync(
        IOsToolsService os,
        ILogger logger,
        Action<string> meldung,
        CancellationToken ct = default)
    {
        meldung("Hole den aktuellen Stand von zenrono-next...");

        // This stays null when the output contains no "quit" line; that case is treated as
        // success.
        var pacmanExit = (int?)null;
        string? updateFehler = null;
        try
        {
            await os.UpgradeApp(Paket, false)
                .ForEachAsync(zeile =>
                {
                    logger.LogDebug("dikasnext-Update: {Zeile}", zeile);
                    // Only the first "quit" line is used. For example, "quit 1" sets pacmanExit to
                    // 1, which later becomes the error text with code 1.
                    if (pacmanExit is null && zeile.StartsWith("quit ", StringComparison.Ordinal)
                        && int.TryParse(zeile.AsSpan(5).Trim(), out var exit))
                        pacmanExit = exit;
                }, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown here so it is not recorded as an update failure by the
            // general catch below.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Update von dikasnext fehlgeschlagen");
            updateFehler = ex.Message;
        }

        // An exception message takes precedence over the exit code. An exit code of 0 is not an
        // error.
        if (updateFehler is null && pacmanExit is not null and not 0)
            updateFehler = $"pacman endete mit Code {pacmanExit}";

        // The installation check comes before the update error check, so a missing package gets
        // its own message, with any update error appended in parentheses.
        var installiert = await os.RunProgAsync("/usr/bin/pacman", ["-Qi", Paket]);
        if (installiert.ExitCode != 0)
            throw new InvalidOperationException(
                $"zenrono-next ist auf diesem System nicht installiert und liess sich nicht installieren" +
                $"{(updateFehler is null ? "" : $" ({updateFehler})")}. " +
                "Bitte die Internetverbindung prüfen und es über Einstellungen → Update erneut versuchen.");

        if (updateFehler is not null)
            throw new InvalidOperationException(
                $"zenrono-next konnte nicht auf den aktuellen Stand gebracht werden ({updateFehler}). " +
                "Die Umstellung wird nicht auf einem möglicherweise veralteten Stand ausgeführt — " +
                "bitte die Internetverbindung prüfen und es über Einstellungen → Update erneut versuchen.");

        var repo = await os.RunProgAsync("/usr/bin/pacman", ["-Si", Paket]);

        var istVersion = PacmanPaketQuelle.VersionAus(installiert.Output ?? "");
        // If the repository query fails, repoVersion stays null and the check below throws,
        // because freshness cannot be proven.
        var repoVersion = repo.ExitCode == 0 ? PacmanPaketQuelle.VersionAus(repo.Output ?? "") : null;

        if (istVersion is null || repoVersion is null)
            throw new InvalidOperationException(
                "Es lässt sich nicht prüfen, ob zenrono-next aktuell ist (Version der Box oder der Paketquelle nicht lesbar). " +
                "Bitte die Internetverbindung prüfen und es über Einstellungen → Update erneut versuchen.");

        // Only a strictly newer repository version fails; an equal installed version passes.
        if (PacmanVersion.IstNeuer(repoVersion, istVersion))
            throw new InvalidOperationException(
                $"zenrono-next ist nicht auf dem neuesten Stand (installiert {istVersion}, verfügbar {repoVersion}). " +
                "Bitte es über Einstellungen → Update erneut versuchen.");

        logger.LogInformation("dikasnext {Version} ist aktuell (Repo: {Repo}).", istVersion, repoVersion);
        meldung($"zenrono-next {istVersion} ist aktuell.");
    }
}
