/*
 * Record holding a customer phone number, a text and a message ID.
 */
namespace PrisaVan.Controllers;

public sealed record WhatsAppEingangAnfrage(string CustomerPhone, string Text, string MessageId);
