namespace PrisaVan.Interfaces;

/// <summary>
/// Kennt die Kennung des laufenden Betriebssystem-Starts. Ändert sie sich, ist die Box
/// neu gestartet worden.
/// </summary>
public interface IBootKennung
{
    /// <summary>Kennung des laufenden Starts, oder leer, wenn keine ermittelt werden kann.</summary>
    string Aktuell();
}
