using System.Net;
using System.Net.NetworkInformation;

using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.Netzwerk;

/// <summary>Eine IP-Adresse samt der Schnittstelle, an der sie haengt.</summary>
public readonly record struct NetzAdresse(
    string Schnittstelle,
    OperationalStatus Status,
    IPAddress Adresse,
    int PraefixLaenge,
    IPAddress? IPv4Maske,
    NetworkInterfaceType Typ = NetworkInterfaceType.Unknown,
    string Beschreibung = "");

/// <summary>
/// Alle lokal bekannten IP-Adressen, fuer jede Schnittstelle getrennt.
/// Eine Schnittstelle, die sich nicht lesen laesst, wird uebergangen.
/// </summary>
public static class NetzAdressen
{
    /// <summary>Injektionspunkt fuer Tests.</summary>
    internal static Func<IEnumerable<NetworkInterface>> Quelle { get; set; }
        = NetworkInterface.GetAllNetworkInterfaces;

    /// <summary>Alle Adressen; <c>null</c>, wenn die Runtime die Schnittstellen nicht aufzaehlen konnte.</summary>
    public static IReadOnlyList<NetzAdresse>? LesenOderNull(ILogger? logger = null)
    {
        // OperationCanceledException darf nicht abgefangen werden.
        IReadOnlyList<NetworkInterface> schnittstellen;
        // Materialise the enumeration here so a runtime failure while listing adapters surfaces
        // inside this try and yields null, not a half-read list.
        try { schnittstellen = Quelle().ToList(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger?.LogWarning(ex, "Netzwerk: Schnittstellen nicht aufzaehlbar ({Typ}) — Ergebnis fehlt, naechster Lauf versucht es erneut", ex.GetType().Name);
            return null;
        }

        var Liste = new List<NetzAdresse>();
        foreach (var Netzwerkkarte in schnittstellen)
        {
            try
            {
                // All adapter properties are read inside the try, so an adapter that fails on any
                // of them is skipped as a whole.
                var Name = Netzwerkkarte.Name;
                var Status = Netzwerkkarte.OperationalStatus;
                var Typ = Netzwerkkarte.NetworkInterfaceType;
                var Beschreibung = Netzwerkkarte.Description;

                var Adressen = new List<NetzAdresse>();
                var IpProperties = Netzwerkkarte.GetIPProperties();
                foreach (var Unicast in IpProperties.UnicastAddresses)
                {
                    IPAddress? v4maske = null;
                    // IPv4Mask can throw for IPv6 addresses on some platforms; the address is
                    // still kept, only with a null mask.
                    try { v4maske = Unicast.IPv4Mask; }
                    catch (Exception ex) when (ex is NotSupportedException or ArgumentException) { }

                    Adressen.Add(new NetzAdresse(Name, Status, Unicast.Address, Unicast.PrefixLength, v4maske, Typ, Beschreibung));
                }
                // Addresses are collected per adapter first, so an exception partway through one
                // adapter adds none of its addresses.
                Liste.AddRange(Adressen);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger?.LogWarning(ex, "Netzwerk: Schnittstelle nicht lesbar ({Typ}) — wird uebergangen", ex.GetType().Name);
            }
        }
        // An empty list means enumeration worked but no adapter yielded an address; null is
        // reserved for failed enumeration.
        return Liste;
    }

    /// <summary>
    /// Wie <see cref="LesenOderNull"/>, liefert aber eine leere Liste statt <c>null</c>.
    /// </summary>
    public static IReadOnlyList<NetzAdresse> Lesen(ILogger? logger = null)
        => LesenOderNull(logger) ?? Array.Empty<NetzAdresse>();
}
