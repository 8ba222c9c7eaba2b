using PrisaVan.Models;

namespace PrisaVan.Services.Replikation;

/// <summary>
/// Der Zustand, den der Replikationswaechter schreibt und die Systeminfo liest. Gelesen wird
/// immer eine Kopie, so aendert kein Leser den gespeicherten Stand.
/// </summary>
public sealed class ReplikationsWaechterStatus
{
    private readonly Lock _sperre = new();
    private ReplikationsWaechterInfo _info = new();

    public ReplikationsWaechterInfo Lesen()
    {
        lock (_sperre) return _info.Kopie();
    }

    /// <summary>Aendert eine Kopie und setzt sie als neuen Stand.</summary>
    public void Aendern(Action<ReplikationsWaechterInfo> aenderung)
    {
        lock (_sperre)
        {
            var neu = _info.Kopie();
            aenderung(neu);
            _info = neu;
        }
    }
}
