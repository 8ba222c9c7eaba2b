using System.Security.Cryptography;
using System.Text;

namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>
/// Das Geraete-Geheimnis des Hardware-Agenten und der Geraete-Bruecke: aus dem Master-Secret und dem
/// Datenbank- bzw. Mandantennamen abgeleitet. Beide Enden (Box und Server bzw. Cloud) rechnen es gleich;
/// aus dem Geheimnis fuehrt kein Weg zurueck zum Master-Secret.
/// </summary>
public static class HardwareAgentSecret
{
    /// <summary>
    /// HMAC-SHA256 ueber den Namen, Schluessel ist das Master-Secret (beides UTF-8); das Ergebnis als
    /// URL-sicheres Base64 ohne Auffuellung (43 Zeichen). Die Werte gehen so ein, wie der Aufrufer sie
    /// uebergibt — das Kuerzen der Leerzeichen ist seine Sache.
    /// </summary>
    public static string Derive(string masterSecret, string tenant)
    {
        byte[] mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(masterSecret), Encoding.UTF8.GetBytes(tenant));
        return Convert.ToBase64String(mac).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
