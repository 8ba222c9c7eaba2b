/*
 * Defines the frame record of the device bridge channel and its conversion to and from JSON text.
 * Factory methods build the outbound frames (opened, data, error, closed, pong). TryParse accepts
 * only the four inbound ops (open, write, close, ping) and, on failure, returns a short error code
 * instead of throwing. ToJson writes a flat object holding the lower-cased op and every non-null
 * string or byte field; Baud, Bits, Parity and Stop are only read, never written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace PrisaVan.Services.DeviceBridge;

/// <summary>
/// Ein Rahmen des Geraete-Bridge-Kanals. Gelesen wird ueber JsonDocument, geschrieben als kompakter
/// JSON-Text.
/// </summary>
public sealed record BridgeMessage(BridgeOp Op)
{
    /// <summary>Die Version des Rahmens selbst — damit Client und Server spaeter verschiedene sein duerfen.</summary>
    public const int Version = 1;

    /// <summary>
    /// Dev, Baud, Bits, Parity and Stop are filled only on Open frames built by TryParse, and Port
    /// only by Opened; the int fields stay 0 on every other frame.
    /// </summary>
    public string? Dev { get; init; }
    public string? Port { get; init; }
    public int Baud { get; init; }
    public int Bits { get; init; }
    public string? Parity { get; init; }
    public int Stop { get; init; }
    /// <summary>
    /// Raw bytes that travel as Base64 text in the "data" property: decoded by TryParse for write
    /// frames and encoded by ToJson.
    /// </summary>
    public byte[]? Data { get; init; }
    public string? Code { get; init; }
    public string? Msg { get; init; }
    public string? Reason { get; init; }

    /// <summary>Meldet eine geoeffnete Schnittstelle.</summary>
    public static BridgeMessage Opened(string dev, string port) =>
        new(BridgeOp.Opened) { Dev = dev, Port = port };

    /// <summary>Daten, die von der Schnittstelle gelesen wurden.</summary>
    public static BridgeMessage DataOf(byte[] bytes) =>
        new(BridgeOp.Data) { Data = bytes };
    /// <summary>Ein Fehlerrahmen — `code` ist maschinenlesbar, `msg` der Text dazu.</summary>
    public static BridgeMessage Error(string code, string msg) =>
        new(BridgeOp.Error) { Code = code, Msg = msg };
    /// <summary>Der Abbaurahmen mit seinem Grund.</summary>
    public static BridgeMessage Closed(string reason) =>
        new(BridgeOp.Closed) { Reason = reason };
    /// <summary>
    /// A pong carries no fields, so ToJson writes only {"op":"pong"}.
    /// </summary>
    public static BridgeMessage Pong() => new(BridgeOp.Pong);

    /// <summary>
    /// Liest einen Rahmen aus dem JSON-Text. Schlaegt das fehl, nennt `fehlerCode` den Grund:
    /// Syntax kaputt ("badmsg"), Rahmen unbekannt ("unknownop"), Pflichtfeld fehlt
    /// ("missing:...") oder fremde Version ("badversion").
    /// </summary>
    public static bool TryParse(string? json, out BridgeMessage msg, out string fehlerCode)
    {
        msg = new BridgeMessage(BridgeOp.Ping);  // Platzhalter, damit `msg` vor jedem Rueckgabepfad zugewiesen ist.
        // "badmsg" is the default, so any early return below that sets no code of its own reports
        // a syntax fault. This covers blank text, a non-object root, and JSON or Base64 errors.
        fehlerCode = "badmsg";
        if (string.IsNullOrWhiteSpace(json)) { return false; }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { return false; }
            // A missing "op", or one that is not a JSON string (for example 5), both give
            // "missing:op".
            if (!root.TryGetProperty("op", out JsonElement opVal) || opVal.ValueKind != JsonValueKind.String)
            {
                fehlerCode = "missing:op";
                return false;
            }
            // The match is case-sensitive and covers only inbound ops, so "Open" or "pong" both
            // become null and are reported as "unknownop".
            BridgeOp? op = opVal.GetString() switch
            {
                "open" => BridgeOp.Open,
                "write" => BridgeOp.Write,
                "close" => BridgeOp.Close,
                "ping" => BridgeOp.Ping,
                _ => null,
            };
            if (op is null)
            {
                fehlerCode = "unknownop";
                return false;
            }
            switch (op)
            {
                case BridgeOp.Open:
                    // Die Version des Rahmens selbst — eine fremde oder fehlende wird abgewiesen,
                    // bevor sie eine Schnittstelle oeffnet.
                    int version = root.TryGetProperty("v", out JsonElement ve) && ve.ValueKind == JsonValueKind.Number && ve.TryGetInt32(out int wert) ? wert : 0;
                    // A missing or non-numeric "v", or one outside the int range, becomes 0 and is
                    // reported as "missing:v"; any other int, for example 2, gives "badversion".
                    if (version != Version)
                    {
                        fehlerCode = version == 0 ? "missing:v" : "badversion";
                        return false;
                    }
                    if (!root.TryGetProperty("dev", out JsonElement devVal) || devVal.ValueKind != JsonValueKind.String)
                    {
                        fehlerCode = "missing:dev";
                        return false;
                    }
                    string? dev = devVal.GetString();
                    // A dev of only spaces is rejected with the same code as an absent one.
                    if (string.IsNullOrWhiteSpace(dev))
                    {
                        fehlerCode = "missing:dev";
                        return false;
                    }
                    string parity = "N";
                    // An explicit JSON null has ValueKind Null, not String, so it fails as
                    // "badmsg" rather than falling back to "N".
                    if (root.TryGetProperty("parity", out JsonElement parityVal))
                    {
                        if (parityVal.ValueKind != JsonValueKind.String) { fehlerCode = "badmsg"; return false; }
                        parity = parityVal.GetString() ?? "N";
                    }
                    // Zahl fills in 9600, 8 and 1 when a field is absent or not an int. Values are
                    // not range-checked here, so "baud": -5 passes through unchanged.
                    msg = new BridgeMessage(BridgeOp.Open)
                    {
                        Dev = dev,
                        Baud = Zahl(root, "baud", 9600),
                        Bits = Zahl(root, "bits", 8),
                        Parity = parity,
                        Stop = Zahl(root, "stop", 1),
                    };
                    fehlerCode = string.Empty;
                    return true;
                case BridgeOp.Write:
                    if (!root.TryGetProperty("data", out JsonElement dataVal) || dataVal.ValueKind != JsonValueKind.String)
                    {
                        fehlerCode = "missing:data";
                        return false;
                    }
                    // Invalid Base64 throws FormatException, which the catch below turns into
                    // "badmsg"; an empty string decodes to a zero-length write.
                    byte[] datenBytes = Convert.FromBase64String(dataVal.GetString()!);
                    msg = new BridgeMessage(BridgeOp.Write) { Data = datenBytes };
                    fehlerCode = string.Empty;
                    return true;
                // Only close and ping reach this branch, and neither carries fields.
                default:
                    msg = new BridgeMessage(op.Value);
                    fehlerCode = string.Empty;
                    return true;
            }
        }
        catch (JsonException) { return false; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// For example, "baud": 115200 gives 115200, while "baud": "115200" (a string) or 9600.5
    /// (TryGetInt32 fails) gives the default.
    /// </summary>
    private static int Zahl(JsonElement root, string name, int vorgabe) =>
        root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int v) ? v : vorgabe;

    /// <summary>Schreibt einen Rahmen als kompakten JSON-Text.</summary>
    public static string ToJson(BridgeMessage msg)
    {
        // The op name is the lower-cased enum name, so BridgeOp.Opened becomes "opened"; null
        // fields are simply left out of the object.
        Dictionary<string, object?> felder = new() { ["op"] = msg.Op.ToString().ToLowerInvariant() };
        if (msg.Dev is not null) { felder["dev"] = msg.Dev; }
        if (msg.Port is not null) { felder["port"] = msg.Port; }
        if (msg.Data is not null) { felder["data"] = Convert.ToBase64String(msg.Data); }
        if (msg.Code is not null) { felder["code"] = msg.Code; }
        if (msg.Msg is not null) { felder["msg"] = msg.Msg; }
        if (msg.Reason is not null) { felder["reason"] = msg.Reason; }
        return JsonSerializer.Serialize(felder);
    }
}
