namespace PrisaVan.Controllers;

/// <summary>
/// JSON-Body mit der Seite, die der zweite Bildschirm zeigen soll.
/// </summary>
public class Screen2Request
{
    /// <summary>
    /// Defaults to an empty string so a body without Url still binds to a non-null value.
    /// </summary>
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// Meldung des zweiten Bildschirms.
/// </summary>
public class SecondDisplayReport
{
    /// <summary>
    /// Ob ein zweiter Bildschirm vorhanden ist.
    /// </summary>
    public bool Present { get; set; }
}
