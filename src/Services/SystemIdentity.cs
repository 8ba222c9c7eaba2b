/*
 * Creates short random ids from the first 12 lowercase hex digits of a new GUID.
 */
namespace PrisaVan.Services;

public static class SystemIdentity
{
    public const int IdLength = 12;

    public static string CreateId()
    {
        return Guid.NewGuid().ToString("N")[..IdLength];
    }
}
