/*
 * Lists document types that stay local and builds a JSON selector that matches every other
 * document. IstSoll rebuilds that selector and compares an existing one with it structurally, so
 * the selector's exact shape and array order decide whether the two are equal.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrisaVan.Models;

/// <summary>
/// Dokumenttypen, die ortsgebunden bleiben und nicht synchronisiert werden.
/// </summary>
public static class OrtsgebundeneDokumente
{
    /// <summary>
    /// Sorted ordinally so the $nin list built from it always has the same order; arrays compare by
    /// position, so any other order would make IstSoll report a mismatch.
    /// </summary>
    public static readonly IReadOnlyList<string> Typen = new[]
    {
        "BillingRunLock",
        "DiscoGuestImage",
        "PendingBankTransferConfirmation",
        "BonKey",
        "BonNr",
        "KioskDatabaseIdentity",
        "LegacyCpZustellung",
        "LegacyImportBatch",
        "ReconcilePaymentNotificationIntent",
        "WebhookAusgang",
        "WebhookBestellStand",
        "WebhookEreignis",
        "WebhookZiel",
    }.Order(StringComparer.Ordinal).ToArray();

    public static JsonObject Selektor(bool ohneUnterstrichIds)
    {
        var selektor = new JsonObject();
        if (ohneUnterstrichIds)
        {
            // "^[^_]" only admits ids whose first character is not an underscore.
            selektor["_id"] = new JsonObject { ["$regex"] = "^[^_]" };
        }

        // A fresh array is built on each call, because a JsonNode can belong to only one parent.
        var typen = new JsonArray();
        foreach (var typ in Typen)
        {
            typen.Add(typ);
        }

        // A document matches if any branch holds: a deleted BonNr document matches, a live BonNr
        // does not, and a document without DocumentType always matches.
        selektor["$or"] = new JsonArray
        {
            new JsonObject { ["_deleted"] = true },
            new JsonObject { ["DocumentType"] = new JsonObject { ["$exists"] = false } },
            new JsonObject { ["DocumentType"] = new JsonObject { ["$nin"] = typen } },
        };
        return selektor;
    }

    /// <summary>
    /// Prüft, ob ein vorhandener Selektor dem Sollselektor entspricht.
    /// </summary>
    public static bool IstSoll(object? selektor, bool ohneUnterstrichIds)
    {
        // Other objects are round-tripped through JSON so they compare by their JSON form; a null
        // selector parses to null and never equals the target.
        var ist = selektor is JsonNode node
            ? node
            : JsonNode.Parse(JsonSerializer.Serialize(selektor));
        return JsonNode.DeepEquals(ist, Selektor(ohneUnterstrichIds));
    }
}
