/*
 * Immutable value record holding three strings and one flag, compared by value.
 */
namespace PrisaVan.Models;

public sealed record LadebildAntwort(string Theme, string Hintergrund, string Akzent, bool EigenesLogo);
