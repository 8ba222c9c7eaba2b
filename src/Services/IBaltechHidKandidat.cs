namespace PrisaVan.Services;

/// <summary>Eine gefundene HID-Schnittstelle eines Baltech-Lesers.</summary>
public interface IBaltechHidKandidat
{
    /// <summary>Geräte-Pfad bzw. -Name der Schnittstelle.</summary>
    string Geraet { get; }

    /// <summary>Die Report-Größen der Schnittstelle.</summary>
    BaltechHidGroessen Groessen { get; }

    /// <summary>Öffnet die Schnittstelle zum Senden und Empfangen von Reports.</summary>
    IBaltechHidKanal Oeffne();
}
