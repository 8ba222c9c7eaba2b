namespace PrisaVan.Services;

/// <summary>
/// Entscheidung über einen Dienst-Neustart. <see cref="Erlaubt"/> gibt an, ob neu
/// gestartet werden darf; <see cref="Erzwungen"/> ist gesetzt, wenn eine Sperre
/// (Probelauf, Migration, Installation) nur durch Erzwingen übergangen wurde.
/// </summary>
public readonly record struct NeustartEntscheidung(bool Erlaubt, bool Erzwungen, string? Grund);
