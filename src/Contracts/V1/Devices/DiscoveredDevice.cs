namespace Zenrono.Api.Contracts.V1.Devices;

/// <summary>Ein bei der Geraetesuche gefundenes Geraet.</summary>
/// <param name="Kind"><c>printer</c> (Port 9100), <c>zvt</c> (Port 20007), sonst <c>unknown</c>.</param>
public sealed record DiscoveredDevice(string Ip, int Port, string Kind);
