namespace PrisaVan.Services.DeviceBridge;

/// <summary>Erzeugt serielle Leitungen fuer die Geraete-Bruecke.</summary>
public interface ISerialLinkFactory
{
    /// <summary>Liefert eine neue, noch nicht geoeffnete Leitung.</summary>
    ISerialLink Erzeuge();
}
