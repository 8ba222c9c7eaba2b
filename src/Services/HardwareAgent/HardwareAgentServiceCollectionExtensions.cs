/*
 * Registers the hardware agent's local device services, the command dispatcher and the agent
 * service as singletons in the dependency container.
 */
using Zenrono.Api.Contracts.V1.Devices;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Zenrono.HardwareAgent.Core;
using Microsoft.Extensions.DependencyInjection;

namespace PrisaVan.Services.HardwareAgent;

public static class HardwareAgentServiceCollectionExtensions
{
    public static IServiceCollection AddHardwareAgent(this IServiceCollection services)
    {
        services.AddSingleton<ILocalZvtExecutor, LocalZvtExecutor>();
        services.AddSingleton<IRawPrinterClient, TcpRawPrinterClient>();
        services.AddSingleton<ILocalDeviceScanner, LocalNetworkDeviceScanner>();
        services.AddSingleton<LocalZvtDeviceListenerManager>();
        services.AddSingleton<HardwareAgentCommandDispatcher>();
        services.AddSingleton<HardwareAgentHostedService>();
        // Resolving the interface returns the same instance as the concrete registration, so both
        // share one connection state.
        services.AddSingleton<IHardwareAgentSteuerung>(sp => sp.GetRequiredService<HardwareAgentHostedService>());
        return services;
    }
}
