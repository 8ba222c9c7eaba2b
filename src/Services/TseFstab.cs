using System;
using System.Linq;

namespace PrisaVan.Services;

/// <summary>
/// fstab-Stelle des TSE-Stickmounts: die Zeile des Einhaengepunkts wird auf
/// <c>umask=000</c> umgestellt, uid/gid/umask/fmask/dmask werden entfernt,
/// die uebrigen Optionsteile bleiben unangetastet. Liegt der Punkt in keiner
/// Zeile, liefert <see cref="Umstellen"/> <c>null</c>.
/// </summary>
internal static class TseFstab
{
    /// <summary>Der einzige zulässige Einhaengepunkt.</summary>
    public const string Einhaengepunkt = "/mnt/tse";

    /// <summary>Diese Optionen werden durch umask=000 ersetzt.</summary>
    private static readonly string[] Ersetzt = ["uid=", "gid=", "umask=", "fmask=", "dmask="];

    /// <returns>Neuer fstab-Inhalt mit eingetragener Stelle, oder <c>null</c>
    /// wenn <see cref="Einhaengepunkt"/> in keiner (nicht auskommentierten)
    /// Zeile steht.</returns>
    public static string? Umstellen(string fstab)
    {
        var gefunden = false;
        // Lines are split on LF only. A CR stays attached to the last column and is written back
        // unchanged.
        var zeilen = fstab.Split('\n');
        for (var i = 0; i < zeilen.Length; i++)
        {
            var zeile = zeilen[i];
            // Commented-out lines are never changed, even if they name the mount point.
            if (zeile.TrimStart().StartsWith('#'))
            {
                continue;
            }

            // Splitting on any run of spaces or tabs drops the original column alignment; the line
            // is rejoined with single spaces.
            var spalten = zeile.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // fstab-Spalten: Quelle, Mountpoint, Typ, Optionen, dump, fsck —
            // mindestens Quelle/Punkt/Typ/Optionen.
            if (spalten.Length < 4 || spalten[1] != Einhaengepunkt)
            {
                continue;
            }

            var optionen = spalten[3].Split(',');
            // Bereits umgestellt und ohne uid/gid: nichts zu aendern.
            if (optionen.Contains("umask=000")
                && !optionen.Any(o => o.StartsWith("uid=") || o.StartsWith("gid=")))
            {
                // An already converted line does not count as found. A fstab with only such lines
                // yields null.
                continue;
            }

            // Example: "uid=1000,gid=1000,noauto" becomes "noauto,umask=000". Any existing umask
            // is dropped before the new one is appended.
            spalten[3] = string.Join(',',
                optionen
                    .Where(o => !Ersetzt.Any(o.StartsWith))
                    .Append("umask=000"));
            zeilen[i] = string.Join(' ', spalten);
            gefunden = true;
        }

        // Every matching line is converted, not only the first one.
        return gefunden ? string.Join('\n', zeilen) : null;
    }
}
