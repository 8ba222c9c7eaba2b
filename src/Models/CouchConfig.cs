/*
 * Holds CouchDB connection settings and builds request URLs by joining the server address, the
 * optional database and a path.
 */
namespace PrisaVan.Models;

public class CouchConfig
{
    public CouchConfig(string? db = null, string? url = null, string? user = null, string? password = null)
    {
        Db = db ?? string.Empty;
        Url = url ?? "http://127.0.0.1:5984";
        User = user;
        Password = password;
    }

    public string? User { get; set; }

    public string? Password { get; set; }

    public string Url { get; set; }

    public string Db { get; set; }

    public string? Token { get; set; }

    public string BaseUrl(string opt)
    {
        return $"{Url}/{opt}";
    }

    /// <summary>
    /// With an empty Db this gives the same as BaseUrl; with Db "orders" and opt "_all_docs" it
    /// gives Url/orders/_all_docs.
    /// </summary>
    public string ToUrl(string opt)
    {
        if (string.IsNullOrEmpty(Db)) {
            return $"{Url}/{opt}";
        }

        return $"{Url}/{Db}/{opt}";
    }
}
