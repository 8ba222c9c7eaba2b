namespace PrisaVan.Models;

/// <summary>
/// Startrolle des Dienstes: Server (Standard) oder Client.
/// </summary>
public enum AppRolle
{
    Server,
    Client,
}
