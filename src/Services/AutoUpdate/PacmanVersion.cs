namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Die Reihenfolge der pacman-Versionen (<c>[Epoche:]Version[-Release]</c>), wie sie
/// pacman selbst (<c>vercmp</c>) bildet: erst die Epoche, dann die Version, dann das
/// Release — das nur, wenn beide Seiten eines haben.
/// </summary>
internal static class PacmanVersion
{
    /// <summary>Ob <paramref name="a"/> neuer als <paramref name="b"/> ist.</summary>
    internal static bool IstNeuer(string a, string b) => Vergleiche(a, b) > 0;

    /// <summary>-1, wenn <paramref name="a"/> älter ist, 0 bei gleicher, 1 bei neuerer Version.</summary>
    internal static int Vergleiche(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.Ordinal)) return 0;

        var (epocheA, versionA, releaseA) = Zerlege(a);
        var (epocheB, versionB, releaseB) = Zerlege(b);

        var ergebnis = Abschnitte(epocheA, epocheB);
        if (ergebnis == 0) ergebnis = Abschnitte(versionA, versionB);
        if (ergebnis == 0 && releaseA is not null && releaseB is not null) ergebnis = Abschnitte(releaseA, releaseB);
        return ergebnis;
    }

    /// <summary>
    /// Epoche nur aus führenden Ziffern vor einem ':' (leer oder fehlend gilt "0"), das
    /// Release hinter dem letzten '-'.
    /// </summary>
    private static (string Epoche, string Version, string? Release) Zerlege(string evr)
    {
        var ziffern = 0;
        while (ziffern < evr.Length && char.IsAsciiDigit(evr[ziffern])) ziffern++;

        string epoche = "0", rest = evr;
        if (ziffern < evr.Length && evr[ziffern] == ':')
        {
            epoche = ziffern == 0 ? "0" : evr[..ziffern];
            rest = evr[(ziffern + 1)..];
        }

        var strich = rest.LastIndexOf('-');
        return strich < 0 ? (epoche, rest, null) : (epoche, rest[..strich], rest[(strich + 1)..]);
    }

    /// <summary>
    /// Vergleicht Abschnitt für Abschnitt: Ziffernfolgen als Zahl, Buchstabenfolgen als Text;
    /// Trennzeichen zählen nur mit ihrer Länge. Eine Zahl schlägt Buchstaben, und übrige
    /// Buchstaben verlieren gegen das Ende ("1.0a" ist älter als "1.0", "1.0.1" neuer).
    /// </summary>
    private static int Abschnitte(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.Ordinal)) return 0;

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            int trennerA = i, trennerB = j;
            while (i < a.Length && !char.IsAsciiLetterOrDigit(a[i])) i++;
            while (j < b.Length && !char.IsAsciiLetterOrDigit(b[j])) j++;
            if (i >= a.Length || j >= b.Length) break;

            // Unterschiedlich lange Trenner entscheiden sofort.
            if (i - trennerA != j - trennerB) return i - trennerA < j - trennerB ? -1 : 1;

            var zahl = char.IsAsciiDigit(a[i]);
            int endeA = i, endeB = j;
            if (zahl)
            {
                while (endeA < a.Length && char.IsAsciiDigit(a[endeA])) endeA++;
                while (endeB < b.Length && char.IsAsciiDigit(b[endeB])) endeB++;
            }
            else
            {
                while (endeA < a.Length && char.IsAsciiLetter(a[endeA])) endeA++;
                while (endeB < b.Length && char.IsAsciiLetter(b[endeB])) endeB++;
            }

            // Anderer Abschnittstyp auf der Seite b: die Zahl ist neuer.
            if (endeB == j) return zahl ? 1 : -1;

            var teilA = a[i..endeA];
            var teilB = b[j..endeB];
            if (zahl)
            {
                teilA = teilA.TrimStart('0');
                teilB = teilB.TrimStart('0');
                if (teilA.Length != teilB.Length) return teilA.Length > teilB.Length ? 1 : -1;
            }

            var vergleich = string.CompareOrdinal(teilA, teilB);
            if (vergleich != 0) return vergleich < 0 ? -1 : 1;

            i = endeA;
            j = endeB;
        }

        // Alle Abschnitte gleich, nur die Trenner verschieden: gleich.
        if (i >= a.Length && j >= b.Length) return 0;

        // Rest auf einer Seite: Buchstaben verlieren gegen das Ende, alles andere gewinnt.
        return (i >= a.Length && !char.IsAsciiLetter(b[j])) || (i < a.Length && char.IsAsciiLetter(a[i])) ? -1 : 1;
    }
}
