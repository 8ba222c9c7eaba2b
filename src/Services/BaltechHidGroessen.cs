namespace PrisaVan.Services;

/// <summary>Die HID-Report-Größen eines Baltech-Lesers in Byte je Report-ID (1–4).</summary>
/// <param name="Praefixe">Größen aus den Input-Items des Deskriptors.</param>
/// <param name="Ausgabe">Größen aus den Output-Items: die Reports, in die BRP-Rahmen verpackt werden.</param>
public sealed record BaltechHidGroessen(
    IReadOnlyDictionary<byte, int> Praefixe,
    IReadOnlyDictionary<byte, int> Ausgabe);
