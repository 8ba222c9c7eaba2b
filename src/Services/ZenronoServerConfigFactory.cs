/*
 * Builds a ZenronoServerConfig for a license. onlineName becomes AltDatabase, the init, version
 * and arch values are fixed, and the user is admin with the password CouchAdminCredentials derives
 * from appConfig. The three optional keys are passed through unchanged and stay null when omitted.
 */
using PrisaVan.Models;

namespace PrisaVan.Services;

public static class ZenronoServerConfigFactory
{
    public static ZenronoServerConfig ForLicense(
        AppConfig appConfig,
        string onlineName,
        string? initKey = null,
        string? jwtSecretKey = null,
        string? couchLocalKey = null)
        => new()
        {
            AltDatabase = onlineName,
            IsInit = true,
            Version = 1,
            IsArch = true,
            User = "admin",
            Password = CouchAdminCredentials.PasswordFor(appConfig),
            InitKey = initKey,
            JwtSecretKey = jwtSecretKey,
            CouchLocalKey = couchLocalKey
        };
}
