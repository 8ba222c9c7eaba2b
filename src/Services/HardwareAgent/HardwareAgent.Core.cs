/*
 * Declares three immutable positional records holding strings and one bool, compared by value,
 * without any behavior.
 */
namespace PrisaVan.Services.HardwareAgent;

public sealed record WhatsAppAbholItem(string OutboxId, string Phone, string Text);

public sealed record WhatsAppErgebnisMeldung(string OutboxId, string Ausgang, string Grund);

public sealed record WhatsAppEingangAntwort(bool Angenommen, string Grund);
