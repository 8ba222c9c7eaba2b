/*
 * An empty SignalR hub that adds nothing to the Hub base class.
 */
using PrisaVan.Services;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;

namespace PrisaVan.Hubs;

public class SysInfoHub : Hub
{
    public SysInfoHub() { }
}
