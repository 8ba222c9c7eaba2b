using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using PrisaVan.Services.Netzwerk;

namespace PrisaVan.Services;

/// <summary>
/// Gateway-Adresse im VPN: die erste Adresse im Netz der aktiven tun-Schnittstelle (Netzadresse + 1).
/// Liefert „10.8.0.1", wenn keine tun-Schnittstelle aktiv ist oder die Präfixlänge nicht passt.
/// </summary>
public static class VpnGatewayAddress
{
    public static string Resolve()
    {
        var tunAdresse = NetzAdressen.Lesen()
            .Where(n => n.Schnittstelle.StartsWith("tun", StringComparison.OrdinalIgnoreCase) && n.Status == OperationalStatus.Up)
            .FirstOrDefault(a => a.Adresse.AddressFamily == AddressFamily.InterNetwork);

        return tunAdresse.Adresse is null
            ? "10.8.0.1"
            : ResolveFor(tunAdresse.Adresse, tunAdresse.PraefixLaenge);
    }

    internal static string ResolveFor(IPAddress address, int prefixLength)
    {
        // Prefix 0 is excluded because a shift by 32 on a uint uses only the low 5 bits, so the
        // shift becomes 0 and the mask would be all ones. Prefixes 31 and 32 have no host after
        // the network address.
        if (prefixLength is < 1 or > 30)
        {
            return "10.8.0.1";
        }

        var bytes = address.GetAddressBytes();
        // The address bytes come in network order. Reversing them gives the value on a
        // little-endian host, and the return below reverses them back.
        uint value = BitConverter.ToUInt32(Enumerable.Reverse(bytes).ToArray(), 0);
        uint mask = uint.MaxValue << (32 - prefixLength);
        uint gateway = (value & mask) + 1;
        return new IPAddress(Enumerable.Reverse(BitConverter.GetBytes(gateway)).ToArray()).ToString();
    }
}
