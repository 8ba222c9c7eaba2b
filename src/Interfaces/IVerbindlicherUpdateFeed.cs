namespace PrisaVan.Interfaces;

/// <summary>Verbindlicher Update-Feed, Client-Seite.</summary>
public interface IVerbindlicherUpdateFeed
{
}
