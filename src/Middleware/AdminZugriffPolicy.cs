using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PrisaVan.Services.Netzwerk;

namespace PrisaVan.Middleware;

/// <summary>
/// Der Netzentscheid der Admin-API: wer an die Routen gelangt, die schreiben, von der Platte loeschen,
/// Pakete installieren oder den Rechner neu starten.
/// </summary>
public static class AdminZugriffPolicy
{
    /// <summary>Destruktive Routen der Admin-API; eine Methode null gilt fuer jedes Verb. Kanonisch klein,
    /// ordinal ohne Gross-/Kleinschreibung verglichen.</summary>
    public static readonly (string Pfad, string? Methode)[] DestruktiveRouten =
    {
        ("/rest/system/installsystem", null),
        ("/rest/system/forceinstallsystem", null),
        ("/rest/system/upgradesystem", null),
        ("/rest/system/fullupdate", null),
        ("/rest/system/updateapp", null),
        ("/rest/system/downgrade", null),
        ("/rest/system/migrate", null),
        ("/rest/system/migration", null),
        ("/rest/system/testmigration", null),
        ("/rest/system/repochannel", "POST"),
        ("/rest/system/switchnext", null),
        ("/rest/system/wifisave", null),

        ("/rest/netzwerk/lan/fest", null),
        ("/rest/netzwerk/lan/dhcp", null),
        ("/rest/printer/install-cups", null),

        ("/rest/zielserver", "POST"),
        ("/rest/windows-printer/config", "PUT"),
        ("/rest/update/install-now", null),
        ("/rest/update/channel", "POST"),
        ("/rest/hwtest/start", null),
        ("/rest/hwtest/stop", null),
        // Stickerstellung: Start und Abbruch sind geschuetzte Routen
        ("/rest/stick/start", null),
        ("/rest/stick/abbruch", null),
    };

    /// <summary>Lesende Ausnahmen (Status-Abrufe), die trotz Segment-Treffers keine Aenderung bewirken.</summary>
    public static readonly string[] LesendeAusnahmen =
    {
        "/rest/system/migration/status",
        "/rest/system/testmigration/status",
    };

    /// <summary>Trifft der Pfad (und, wenn die Route es verlangt, das Verb) ein Segment der destruktiven Liste?</summary>
    public static bool IstDestruktiv(string? pfad, string? methode)
        => !string.IsNullOrEmpty(pfad) && !string.Equals(methode, "OPTIONS", StringComparison.OrdinalIgnoreCase)
           && Treffer(pfad, methode, DestruktiveRouten) != null;

    /// <summary>Das Route-Muster, das den Pfad trifft, oder null.</summary>
    /// <remarks>Treffer nur an Segmentgrenzen. Die lesenden Ausnahmen werden zuerst geprueft, sonst sperrte
    /// sich die Weboberflaeche bei ihren Status-Abrufen selbst aus.</remarks>
    internal static string? Treffer(string pfad, string? methode, (string Pfad, string? Methode)[] liste)
    {
        // Exceptions compare the whole path exactly, so only those exact status paths are let
        // through, not their subpaths.
        foreach (var lesend in LesendeAusnahmen)
            if (pfad.Equals(lesend, StringComparison.OrdinalIgnoreCase))
                return null;
        foreach (var (muster, verb) in liste)
        {
            // A route with a fixed verb is skipped for any other verb; e.g. GET on
            // "/rest/zielserver" is not destructive.
            if (verb != null && !string.Equals(verb, methode, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!pfad.StartsWith(muster, StringComparison.OrdinalIgnoreCase))
                continue;
            // Matching only at a segment boundary keeps "/rest/system/migrate" from matching
            // "/rest/system/migratex", while "/rest/system/migration/x" still matches
            // "/rest/system/migration".
            if (pfad.Length == muster.Length || pfad[muster.Length] == '/')
                return muster;
        }
        return null;
    }

    /// <summary>Die Adresse des Aufrufers, IPv4 aus ::ffff:-Mapping ausgepackt; bei Loopback zaehlt der erste
    /// Eintrag von x-real-ip.</summary>
    public static IPAddress? EffektiveAdresse(IPAddress? verbindung, string? xRealIp)
    {
        IPAddress? adresse = Entpacken(verbindung);
        if (adresse == null || !IPAddress.IsLoopback(adresse))
            return adresse;

        if (string.IsNullOrWhiteSpace(xRealIp))
            return adresse;
        // Only the first entry of a comma list is taken; if it does not parse, the loopback
        // address stays.
        var fernste = xRealIp.Split(',')[0].Trim();
        return IPAddress.TryParse(fernste, out var echt) ? Entpacken(echt) : adresse;
    }

    private static IPAddress? Entpacken(IPAddress? adresse)
        => adresse is not null && adresse.IsIPv4MappedToIPv6 ? adresse.MapToIPv4() : adresse;

    /// <summary>Loopback und die eigenen Netze. Leere Netzliste: nur Loopback.
    /// Die sichere Voreinstellung: Unbekannt heißt nein.</summary>
    public static bool IstErlaubt(IPAddress? adresse, IEnumerable<Netz> eigeneNetze)
    {
        if (adresse == null)
            return false;
        if (IPAddress.IsLoopback(adresse))
            return true;

        adresse = Entpacken(adresse);
        if (adresse.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
            return false;

        var bytes = adresse.GetAddressBytes();
        foreach (var netz in eigeneNetze)
        {
            // IPv4 addresses are compared only with IPv4 networks and IPv6 only with IPv6, so byte
            // lengths always agree.
            if (netz.Adresse.AddressFamily != adresse.AddressFamily)
                continue;
            // Link-lokale IPv6-Adressen zaehlen nur mit passender Scope-ID.
            if (adresse.IsIPv6LinkLocal && !(adresse.ScopeId != 0 && adresse.ScopeId == netz.Adresse.ScopeId))
                continue;

            var netzAdresse = netz.Adresse.GetAddressBytes();
            var maske = netz.Maske.GetAddressBytes();
            // Guards against a mask of another family, which would index out of range in the byte
            // loop.
            if (maske.Length != bytes.Length)
                continue;
            if (maske.All(b => b == 0))
                continue; // eine 0.0.0.0/0-Maske darf den Schutz nicht aushebeln

            bool inNetz = true;
            for (int i = 0; i < bytes.Length && inNetz; i++)
                inNetz = (bytes[i] & maske[i]) == (netzAdresse[i] & maske[i]);
            if (inNetz)
                return true;
        }
        return false;
    }

    /// <summary>Die Netze der aktiven Schnittstellen, ohne Loopback.</summary>
    public static IReadOnlyList<Netz> EigeneNetze()
    {
        var liste = new List<Netz>();
        foreach (var eintrag in NetzAdressen.Lesen())
        {
            if (eintrag.Status != OperationalStatus.Up)
                continue;
            if (eintrag.Adresse.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // A prefix outside 1..128 would give an empty or oversized mask, so such entries
                // are dropped.
                if (IPAddress.IsLoopback(eintrag.Adresse) || eintrag.PraefixLaenge <= 0 || eintrag.PraefixLaenge > 128)
                    continue;
                var maske = new byte[16];
                // Sets the top bits one by one; a prefix of 64 fills bytes 0 to 7 with 0xFF and
                // leaves the rest 0.
                for (int i = 0; i < eintrag.PraefixLaenge; i++)
                    maske[i / 8] |= (byte)(0x80 >> (i % 8));
                liste.Add(new Netz(eintrag.Adresse, new IPAddress(maske)));
            }
            else if (eintrag.Adresse.AddressFamily == AddressFamily.InterNetwork)
            {
                var maske = eintrag.IPv4Maske;
                if (maske == null || IPAddress.Any.Equals(maske) || IPAddress.IsLoopback(eintrag.Adresse))
                    continue;
                liste.Add(new Netz(eintrag.Adresse, maske));
            }
        }
        return liste;
    }

    public sealed record Netz(IPAddress Adresse, IPAddress Maske);
}
