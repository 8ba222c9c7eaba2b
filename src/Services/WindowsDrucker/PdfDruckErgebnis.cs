namespace PrisaVan.Services.WindowsDrucker;

// Ergebnis eines PDF-Drucks mit Code und Meldung.
public sealed record PdfDruckErgebnis(bool Ok, string Code, string Meldung);
