using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace Zenrono.HardwareAgent.Core;

/// <summary>
/// Meldung an die Hardwaretest-Maschine. Bootet eine Box von ihr, nennt die Kernel-Befehlszeile
/// sie mit <c>hwtest_server=&lt;URL&gt;</c> und den Prüfauftrag mit <c>hwtest_auftrag=&lt;Nummer&gt;</c>;
/// fehlt eines davon oder ist es unbrauchbar, gibt es nichts zu melden.
/// </summary>
public static class HwTestInstallMeldung
{
    private static readonly Regex AuftragMuster = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);

    /// <summary>Die Hardwaretest-Parameter der Befehlszeile, oder <c>null</c>.</summary>
    public static HwTestParameter? Parse(string cmdline)
    {
        string? server = null, auftrag = null;
        foreach (var teil in cmdline.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (teil.StartsWith("hwtest_server=", StringComparison.Ordinal)) server = teil["hwtest_server=".Length..];
            else if (teil.StartsWith("hwtest_auftrag=", StringComparison.Ordinal)) auftrag = teil["hwtest_auftrag=".Length..];
        }
        if (server is null || auftrag is null || !AuftragMuster.IsMatch(auftrag)) return null;
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return null;
        return new HwTestParameter(uri, auftrag);
    }

    /// <summary>Adresse einer Meldung zum Auftrag, z. B. <c>…/hwtest/A17/installation</c>.</summary>
    public static Uri Adresse(HwTestParameter parameter, string art) =>
        new(parameter.Server.ToString().TrimEnd('/') + "/hwtest/" + parameter.Auftrag + "/" + art);

    /// <summary>
    /// Schickt das Ergebnis der Installation; <c>true</c>, wenn die Testmaschine es angenommen hat.
    /// Ohne Hardwaretest-Parameter wird nichts gesendet.
    /// </summary>
    public static async Task<bool> MeldenAsync(HttpClient http, string cmdline, bool erfolg, string version,
        string meldung, CancellationToken ct)
    {
        var parameter = Parse(cmdline);
        if (parameter is null) return false;
        using var antwort = await http.PostAsJsonAsync(Adresse(parameter, "installation"),
            new { auftrag = parameter.Auftrag, erfolg, version, meldung }, ct);
        return antwort.IsSuccessStatusCode;
    }
}
