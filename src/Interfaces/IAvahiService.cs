/*
 * Contract for listing discovered servers and refreshing that list asynchronously.
 */
using PrisaVan.Models;

namespace PrisaVan.Interfaces;

public interface IAvahiService
{
    List<AvahiServiceInfo> GetDiscoveredServers();
    Task RefreshAsync();
}
