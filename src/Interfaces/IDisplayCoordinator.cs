namespace PrisaVan.Interfaces;

/// <summary>Koordiniert den zweiten Bildschirm.</summary>
public interface IDisplayCoordinator
{
    /// <summary>Schlüssel, mit dem sich der zweite Bildschirm koppelt.</summary>
    string DisplayKey { get; }

    /// <summary>Ob der zweite Bildschirm eingeschaltet ist.</summary>
    bool IsEnabled();
}
