using System.Text.Json;

namespace PrisaVan.Services.Install;

/// <summary>
/// Welchen Server der neue Rechner ansprechen soll.
/// <paramref name="TargetServerUrl"/> ist <c>null</c>, wenn der Rechner Server war
/// oder seine Rolle nicht zu erkennen war.
/// </summary>
public sealed record ClientRollenErgebnis(string? TargetServerUrl, IReadOnlyList<string> Warnungen);

/// <summary>
/// Liegt im Backupmedium eine DIKAS-Config, hat der alte Rechner bereits als
/// Kasse oder Server registriert gestanden. Die Rolle wird von dort abgelesen;
/// fuer eine Zweitkasse auch die Adresse ihres Servers.
/// </summary>
public static class ClientRolle
{
    /// <param name="dikasConfigJson">Inhalt der <c>DikasConfig.json</c> aus dem Backupmedium, oder <c>null</c>.</param>
    public static ClientRollenErgebnis Aus(string? dikasConfigJson)
    {
        var warnungen = new List<string>();
        // A missing or blank config means a fresh machine, so no warning is given.
        if (string.IsNullOrWhiteSpace(dikasConfigJson))
            return new ClientRollenErgebnis(null, warnungen);

        JsonElement wurzel;
        try
        {
            using var doc = JsonDocument.Parse(dikasConfigJson);
            // The clone is needed because the document is disposed when the using block ends, and
            // the root element would be invalid after that.
            wurzel = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            warnungen.Add($"DikasConfig.json ist kein gueltiges JSON ({ex.Message}) — Kassenrolle nicht erkannt");
            return new ClientRollenErgebnis(null, warnungen);
        }

        if (wurzel.ValueKind != JsonValueKind.Object)
        {
            warnungen.Add("DikasConfig.json ist kein JSON-Objekt — Kassenrolle nicht erkannt");
            return new ClientRollenErgebnis(null, warnungen);
        }

        // Feldnamen gelten ohne Beachtung der Gross-/Kleinschreibung.
        if (Feld(wurzel, "isServer") is not { ValueKind: JsonValueKind.True or JsonValueKind.False } istServer)
        {
            warnungen.Add("DikasConfig.json ohne gueltiges 'isServer' — Kassenrolle nicht erkannt");
            return new ClientRollenErgebnis(null, warnungen);
        }
        // A server needs no target URL and gives no warning.
        if (istServer.ValueKind == JsonValueKind.True)
            return new ClientRollenErgebnis(null, warnungen);

        string? ip = Feld(wurzel, "ip") is { ValueKind: JsonValueKind.String } ipFeld
            ? ipFeld.GetString()?.Trim()
            : null;
        if (!IstIpv4(ip))
        {
            warnungen.Add($"Zweitkasse laut DikasConfig.json, aber 'ip' ist keine IPv4-Adresse ({ip ?? "fehlt"}) — Server nicht eingetragen, bitte im Setup waehlen");
            return new ClientRollenErgebnis(null, warnungen);
        }

        return new ClientRollenErgebnis($"https://{ip!}", warnungen);
    }

    static JsonElement? Feld(JsonElement objekt, string name)
    {
        // If two properties differ only in case, the first in document order wins.
        foreach (var p in objekt.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value;
        return null;
    }

    /// <summary>
    /// Nur vier Gruppen aus je ein bis drei Ziffern; danach entscheidet
    /// <see cref="System.Net.IPAddress.TryParse(string?, out System.Net.IPAddress?)"/>.
    /// </summary>
    static bool IstIpv4(string? ip)
    {
        if (string.IsNullOrEmpty(ip)) return false;
        var teile = ip.Split('.');
        // The pre-check rejects forms that IPAddress.TryParse would otherwise accept, such as "10"
        // or "0x0a.1.1.1". Example: "1.2.3" and "1..2.3" fail here.
        if (teile.Length != 4 || teile.Any(t => t.Length is > 3 or 0 || !t.All(char.IsAsciiDigit)))
            return false;
        return System.Net.IPAddress.TryParse(ip, out var adresse) &&
               adresse.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
    }
}
