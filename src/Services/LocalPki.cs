/*
 * Holds certificate metadata as a plain property bag and gathers the host names and addresses a
 * local certificate should cover. Discover combines the system id and the machine's host name with
 * fixed names, reads interface addresses, keeps those of interfaces that are up and not virtual or
 * tunnel interfaces, and always appends IPv4 and IPv6 loopback. All merges names and addresses
 * into one sorted list, and Nur returns a filtered copy.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PrisaVan.Services.Netzwerk;

namespace PrisaVan.Services;

internal sealed class LocalPkiMetadata
{
    public string GenerationId { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public string CaFingerprintSha256 { get; set; } = string.Empty;
    public string ServerFingerprintSha256 { get; set; } = string.Empty;
    public string[] SubjectAlternativeNames { get; set; } = Array.Empty<string>();
    public string PrimaryAddress { get; set; } = string.Empty;
    public DateTime CaExpiresAtUtc { get; set; }
    public DateTime ServerExpiresAtUtc { get; set; }
    public string? LanAddress { get; set; }
}

internal sealed record LocalPkiNames(
    string PrimaryAddress,
    string[] DnsNames,
    IPAddress[] IpAddresses,
    string[] LanAddresses)
{
    public string[] All => DnsNames.Concat(IpAddresses.Select(ip => ip.ToString()))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>Behält nur die Namen und Adressen, die <paramref name="erlaubt"/> zulässt.</summary>
    public LocalPkiNames Nur(Func<string, bool> erlaubt) => this with
    {
        DnsNames = DnsNames.Where(erlaubt).ToArray(),
        IpAddresses = IpAddresses.Where(ip => erlaubt(ip.ToString())).ToArray(),
        LanAddresses = LanAddresses.Where(erlaubt).ToArray()
    };

    public static LocalPkiNames Discover(string systemId)
    {
        var hostname = Dns.GetHostName();
        // The system id is lowercased, so "AB12" and "ab12" give the same primary name.
        var primary = $"zenrono-{systemId.ToLowerInvariant()}.local";
        // Distinct keeps the first occurrence, so the primary name stays first and a host name
        // equal to a fixed entry appears once.
        var dns = new[] { primary, hostname, $"{hostname}.local", "zenrono", "zenrono.local", "localhost" }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Loopback is appended explicitly because loopback-type interfaces are excluded by
        // ExcludedInterface; Distinct then compares by address value.
        var ips = NetzAdressen.Lesen(null)
            .Where(nic => nic.Status == OperationalStatus.Up && !ExcludedInterface(nic))
            .Select(uk => uk.Adresse)
            .Where(IsAllowedAddress)
            .Append(IPAddress.Loopback)
            .Append(IPAddress.IPv6Loopback)
            .Distinct()
            .ToArray();
        var lan = ips.Where(ip => !IPAddress.IsLoopback(ip)).Select(ip => ip.ToString()).ToArray();
        return new LocalPkiNames(primary, dns, ips, lan);
    }

    private static bool ExcludedInterface(NetzAdresse nic)
    {
        // Substring match over the lowercased name and description, so an interface described as a
        // Docker bridge is dropped.
        var name = $"{nic.Schnittstelle} {nic.Beschreibung}".ToLowerInvariant();
        var excluded = new[] { "docker", "veth", "virbr", "br-", "tun", "tap", "vpn", "tailscale", "wg" };
        return nic.Typ is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel || excluded.Any(name.Contains);
    }

    private static bool IsAllowedAddress(IPAddress ip)
        => !ip.IsIPv6LinkLocal
           && !ip.IsIPv6Multicast
           && !ip.IsIPv6SiteLocal
           && ip.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6
           && !ip.Equals(IPAddress.Any)
           && !ip.Equals(IPAddress.IPv6Any);
}
