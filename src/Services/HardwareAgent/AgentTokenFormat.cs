using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace PrisaVan.Services.HardwareAgent;

/// <summary>
/// Das Format eines Geraetetokens: Kennung, Punkt, geheimer Teil.
/// </summary>
public static partial class AgentTokenFormat
{
    /// <summary>
    /// Identifier 1 to 64 characters, secret 16 to 128, both from the base64url alphabet; \z allows
    /// no trailing newline, which $ would let through.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,64}\.[A-Za-z0-9_-]{16,128}\z")]
    private static partial Regex Muster();

    public static bool IstGueltig([NotNullWhen(true)] string? token)
        => token != null && Muster().IsMatch(token);
}
