/*
 * Describes the agent's connection to a SignalR hub: connection, lock and pairing state, sending a
 * command result, and a method that keeps the connection alive. RufeHubAsync throws
 * NotSupportedException unless the implementing class provides its own version.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR.Protocol;

namespace PrisaVan.Services.HardwareAgent;

public interface IAgentHubVerbindung : IAsyncDisposable
{
    bool IsConnected { get; }
    bool Gesperrt { get; }
    AgentZustand Zustand { get; }
    AgentKopplung Kopplung { get; }
    Task<bool> SendeErgebnisAsync(HardwareCommandResult ergebnis);
    Task HalteVerbundenAsync(CancellationToken ct);

    /// <summary>Eine typisierte Anfrage an den Hub; ohne eigene Umsetzung nicht unterstützt.</summary>
    Task<T?> RufeHubAsync<T>(string methode, object?[] argumente, CancellationToken ct) =>
        throw new NotSupportedException();
}
