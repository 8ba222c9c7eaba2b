/*
 * Decides whether one version string is numerically newer than another. IsNewer parses both
 * strings through TryParseNumeric and then compares them segment by segment. If either string
 * fails to parse, IsNewer returns false, so an unreadable version is never offered as newer.
 */
using System;

namespace PrisaVan.Services.Update;

public static class VersionComparer
{
    /// <summary>
    /// Numerically compares two version strings.
    /// Splits by periods, ignores pre-release or build metadata suffixes (after "-" or "+"),
    /// and parses consecutive numeric segments.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
    {
        if (!TryParseNumeric(candidate, out var candParts))
            return false;

        if (!TryParseNumeric(current, out var currParts))
            return false;

        var maxLen = Math.Max(candParts.Length, currParts.Length);

        for (int i = 0; i < maxLen; i++)
        {
            // A missing segment counts as zero, so "1.2" and "1.2.0" are equal and neither one is
            // newer.
            int candSegment = i < candParts.Length ? candParts[i] : 0;
            int currSegment = i < currParts.Length ? currParts[i] : 0;

            if (candSegment != currSegment)
            {
                // The first segment that differs decides, by number rather than by text: "1.10"
                // against "1.9" compares 10 > 9 and returns true.
                return candSegment > currSegment;
            }
        }

        // Identical numeric values
        return false;
    }

    private static bool TryParseNumeric(string version, out int[] parts)
    {
        parts = Array.Empty<int>();
        if (string.IsNullOrWhiteSpace(version))
            return false;

        var s = version.Trim();
        // The cut keeps only the part before the first '-' or '+': "2.1.0-beta+7" becomes "2.1.0".
        var dashIdx = s.IndexOfAny(['-', '+']);
        if (dashIdx >= 0)
        {
            s = s.Substring(0, dashIdx);
        }

        var components = s.Split('.');
        if (components.Length == 0)
            return false;

        var list = new int[components.Length];
        for (int i = 0; i < components.Length; i++)
        {
            // An empty or non-numeric segment, as in "1..2" or "v1", makes the whole version
            // unparseable.
            if (!int.TryParse(components[i], out list[i]))
                return false;
            if (list[i] < 0)
                return false;
        }

        parts = list;
        return true;
    }
}
