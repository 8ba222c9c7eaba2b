using System.Formats.Asn1;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Namensrichtlinie für Zertifikate der lokalen Standort-CA: nur private
/// Adressen und lokale Namen.
/// </summary>
internal static class LocalPkiNamePolicy
{
    private const string NameConstraintsOid = "2.5.29.30";

    // Private Adressbereiche, Loopback, Link-Local und ULA — also nur das,
    // was ohnehin im eigenen Netz steht.
    private static readonly (IPAddress Network, int Prefix)[] PermittedNetworks =
    [
        (IPAddress.Parse("10.0.0.0"), 8),
        (IPAddress.Parse("172.16.0.0"), 12),
        (IPAddress.Parse("192.168.0.0"), 16),
        (IPAddress.Parse("127.0.0.0"), 8),
        (IPAddress.Parse("169.254.0.0"), 16),
        (IPAddress.Parse("::1"), 128),
        (IPAddress.Parse("fc00::"), 7),
    ];

    // Die DNS-Beschränkungen, die jede beschränkte Instanz erlaubt.
    private static readonly string[] ImmerErlaubteDnsConstraints = ["local", "localhost", "zenrono"];

    public static LocalPkiNames FuerStandortCa(
        LocalPkiNames names,
        bool nameConstrained,
        X509Certificate2? ca) =>
        !nameConstrained
            ? names.Nur(IsPermitted)
            : names.Nur(n => IsPermitted(n)
                && (ca is not null ? IsPermittedByCa(ca, n) : ErlaubtVonJederBeschraenktenCa(n)));

    internal static bool IsPermitted(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        name = name.Trim();
        if (IPAddress.TryParse(name, out var ip))
        {
            return PermittedNetworks.Any(n => InNetwork(ip, n.Network, n.Prefix));
        }
        if (name.Length > 253 || name.EndsWith('.') || name.Contains('*'))
        {
            return false;
        }
        var labels = name.Split('.');
        if (labels.Any(l => l.Length is > 63 or 0 || !l.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')))
        {
            return false;
        }
        return labels.Length == 1
            || labels[^1].Equals("local", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Noch ohne Instanz: nur, was jede <i>beschränkte</i> Instanz erlaubt —
    /// IP-Adressen und die festen DNS-Beschränkungen.
    /// </summary>
    private static bool ErlaubtVonJederBeschraenktenCa(string name) =>
        IPAddress.TryParse(name, out _)
        || ImmerErlaubteDnsConstraints.Any(d => MatchesDns(name, d));

    /// <summary>
    /// Durch eine beschränkte Ausstellerinstanz nur das, was ihre Erweiterung
    /// erlaubt.
    /// </summary>
    internal static bool IsPermittedByCa(X509Certificate2 ca, string name)
    {
        var extension = ca.Extensions.FirstOrDefault(e => e.Oid?.Value == NameConstraintsOid);
        if (extension is null)
        {
            return true; // unbeschränkt — die Richtlinie allein gilt
        }
        var (dns, networks) = ReadPermitted(extension.RawData);

        if (IPAddress.TryParse(name, out var ip))
        {
            return networks.Count == 0 || networks.Any(n => InNetwork(ip, n.Network, n.Prefix));
        }
        return dns.Count == 0 || dns.Any(d => MatchesDns(name, d));
    }

    /// <summary>
    /// Nur die DNS- und IP-Zweige der erlaubten Teilbäume — ein unbekannter
    /// Zweig wird überlesen, nicht falsch gedeutet.
    /// </summary>
    private static (List<string> Dns, List<(IPAddress Network, int Prefix)> Networks) ReadPermitted(byte[] raw)
    {
        var dns = new List<string>();
        var networks = new List<(IPAddress, int)>();
        var reader = new AsnReader(raw, AsnEncodingRules.DER).ReadSequence();
        var tag = new Asn1Tag(TagClass.ContextSpecific, 0);
        if (!reader.HasData || !reader.PeekTag().HasSameClassAndValue(tag))
        {
            return (dns, networks);
        }
        var permitted = reader.ReadSequence(tag);
        while (permitted.HasData)
        {
            var entry = permitted.ReadSequence();
            var t = entry.PeekTag();
            if (t.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 2)))
            {
                dns.Add(entry.ReadCharacterString(UniversalTagNumber.IA5String, t));
            }
            else if (t.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 7)))
            {
                var mask = entry.ReadOctetString(t);
                var half = mask.Length / 2;
                if (half is 4 or 16)
                {
                    networks.Add((
                        new IPAddress(mask[..half]),
                        PrefixLength(mask[half..])));
                }
            }
            else
            {
                entry.ReadEncodedValue();
            }
            while (entry.HasData)
            {
                entry.ReadEncodedValue();
            }
        }
        return (dns, networks);
    }

    // Groß-/Kleinschreibung zählt nicht, die Punktgrenze ist Pflicht: sonst
    // passte etwa „xlocal“ unter „local“.
    private static bool MatchesDns(string name, string constraint)
    {
        constraint = constraint.TrimStart('.');
        return name.Equals(constraint, StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("." + constraint, StringComparison.OrdinalIgnoreCase);
    }

    private static bool InNetwork(IPAddress address, IPAddress network, int prefix)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }
        if (address.AddressFamily != network.AddressFamily)
        {
            return false;
        }
        var a = address.GetAddressBytes();
        var b = network.GetAddressBytes();
        for (var i = 0; i < a.Length; i++)
        {
            var bits = Math.Clamp(prefix - i * 8, 0, 8);
            if (bits == 0)
            {
                return true;
            }
            var mask = (byte)(0xFF << (8 - bits));
            if ((a[i] & mask) != (b[i] & mask))
            {
                return false;
            }
        }
        return true;
    }

    private static int PrefixLength(byte[] mask)
    {
        var prefix = 0;
        foreach (var b in mask)
        {
            if (b == 0xFF)
            {
                prefix += 8;
                continue;
            }
            for (var bit = 7; bit >= 0 && (b & (1 << bit)) != 0; bit--)
            {
                prefix++;
            }
            break;
        }
        return prefix;
    }
}
