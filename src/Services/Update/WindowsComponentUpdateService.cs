/*
 * Records describing a Windows component package, its archive size and SHA-256, and its contained
 * files.
 */
namespace PrisaVan.Services.Update;

public sealed record WindowsComponentFile(string Path, long Size, string Sha256);

public sealed record WindowsComponentPackage(
    string Name,
    string File,
    long Size,
    string Sha256,
    IReadOnlyList<WindowsComponentFile> Files);
