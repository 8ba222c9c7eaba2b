namespace PrisaVan.Services.DeviceBridge;

/// <summary>Die Rahmenarten des Geraete-Bridge-Kanals (im JSON klein geschrieben).</summary>
public enum BridgeOp
{
    Open,
    Write,
    Close,
    Ping,
    Opened,
    Data,
    Error,
    Closed,
    Pong,
}
