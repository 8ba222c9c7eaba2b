namespace PrisaVan.Models;

/// <summary>Fehler der Stick-Erstellung, dessen Meldung dem Benutzer gezeigt wird.</summary>
public sealed class StickFehler : Exception
{
    public StickFehler(string meldung) : base(meldung)
    {
    }
}
