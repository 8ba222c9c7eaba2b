using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.AutoUpdate;

namespace PrisaVan.Services.SystemAus;

/// <summary>
/// Das Urteil, ob die Box ausgeschaltet werden darf — mit dem Grund.
/// </summary>
/// <param name="Darf">Die Box darf ausschalten.</param>
/// <param name="Grund">Warum oder warum nicht.</param>
/// <param name="Kassenserver">Die Box ist der lokale Kassenserver.</param>
public sealed record SystemAusUrteil(bool Darf, string Grund, bool Kassenserver);

/// <summary>
/// Prueft, ob die Box ausschalten darf.
/// </summary>
public class SystemAusPruefung
{
    private readonly IConfigService _config;
    private readonly BetriebsruhePruefer _ruhe;
    private readonly IMigrationStateStore _migration;
    private readonly ITestMigrationStateStore _probelauf;
    private readonly Func<bool> _installationLaeuft;

    /// <summary>
    /// Serialises PruefeAsync calls so two concurrent checks cannot measure against the same mark
    /// and overwrite each other's result.
    /// </summary>
    private readonly SemaphoreSlim _sperre = new(1, 1);
    /// <summary>
    /// Last idleness mark and since when it was unchanged; both are null until the first
    /// measurement reports a new mark.
    /// </summary>
    private string? _marke;
    private DateTime? _markeSeitUtc;

    public SystemAusPruefung(
        IConfigService config,
        BetriebsruhePruefer ruhe,
        IMigrationStateStore migration,
        ITestMigrationStateStore probelauf,
        Func<bool>? installationLaeuft = null)
    {
        _config = config;
        _ruhe = ruhe;
        _migration = migration;
        _probelauf = probelauf;
        // Without an injected check, a running installation is read from
        // SystemController.IstBeschaeftigt.
        _installationLaeuft = installationLaeuft ?? (() => PrisaVan.Controllers.SystemController.IstBeschaeftigt);
    }

    /// <summary>
    /// Darf die Box JETZT ausschalten?
    /// </summary>
    public async Task<SystemAusUrteil> PruefeAsync()
    {
        var config = _config.CurrentConfig;
        var kassenserver = config.IsLocalServer;

        // ohne Uhrzeit kein Ausschalten
        if (BildschirmEnergie.Leer(config.SystemAusUhrzeit) is null)
            return new SystemAusUrteil(false, "keine Ausschalt-Uhrzeit eingestellt", kassenserver);

        // A box that is the local cash server must have switch-off explicitly confirmed in the
        // configuration.
        if (kassenserver && !config.SystemAusKassenserverBestaetigt)
            return new SystemAusUrteil(false, "Box ist Kassenserver, Ausschalten nicht bestaetigt", kassenserver);

        // eine Migration oder ein Probelauf darf nie mitten drin enden
        if (LaufenderVorgang.Aktiv(_migration, _probelauf))
            return new SystemAusUrteil(false, "Migration oder Probelauf laeuft", kassenserver);

        // eine laufende Installation auch nicht
        if (_installationLaeuft())
            return new SystemAusUrteil(false, "Installation laeuft", kassenserver);

        // Only the cash server needs the idleness measurement; other tills return true here
        // without taking the lock.
        if (!kassenserver)
            return new SystemAusUrteil(true, "Kasse ohne eigenen Server — es zaehlt die Eingabe am Geraet", kassenserver);

        await _sperre.WaitAsync();
        try
        {
            var ergebnis = await _ruhe.MessenAsync(_marke, _markeSeitUtc, true);

            // The stored mark and its timestamp change only when the measurement flags a new mark,
            // so an unchanged mark keeps its original since-time.
            if (ergebnis.Marke is { MarkeNeu: true } stand)
            {
                _marke = stand.Marke;
                _markeSeitUtc = stand.UnveraendertSeitUtc;
            }

            return new SystemAusUrteil(
                ergebnis.Ruhig,
                $"Betriebsruhe ({ergebnis.Quelle}): {ergebnis.Urteil.Grund}",
                kassenserver);
        }
        finally
        {
            _sperre.Release();
        }
    }
}
