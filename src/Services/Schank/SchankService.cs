/*
 * Keeps one ZenronoSchank per entry in AppConfig.Schankanlagen, matched by TcpPort, and rebuilds
 * that set whenever the config service publishes a new AppConfig, unless IsAutoInstall is set.
 * Setup updates dispensers whose port is still configured, creates dispensers for new entries,
 * disposes those whose port has disappeared, and tops the list up to SchankCount with generated
 * entries that are then saved back. Dispose tears down every dispenser and ends the subscription.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.Schank;

public class SchankService : IDisposable
{
    private readonly ILogger<SchankService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IConfigService _configService;
    private readonly List<ZenronoSchank> _dispensers = new();
    private IDisposable? _configSubscription;
    private bool _disposed;

    public SchankService(
        ILogger<SchankService> logger,
        ILoggerFactory loggerFactory,
        IConfigService configService)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _configService = configService;

        // Each published AppConfig goes through OnConfigChanged; the subscription is kept so that
        // Dispose can end it.
        _configSubscription = configService.ConfigObservable.Subscribe(OnConfigChanged);
    }

    public IReadOnlyList<ZenronoSchank> Dispensers => _dispensers.AsReadOnly();

    public ZenronoSchank? GetDispenser(int tcpPort)
    {
        // Returns the first dispenser on that port, or null when none uses it.
        return _dispensers.FirstOrDefault(d => d.Config.TcpPort == tcpPort);
    }

    private void OnConfigChanged(AppConfig config)
    {
        if (_configService.IsAutoInstall) return;

        Setup(config);
    }

    private void Setup(AppConfig config)
    {
        // A null list or a SchankCount of 0 resets the list to empty, so the removal pass below
        // disposes every running dispenser.
        if (config.Schankanlagen == null || config.SchankCount == 0)
        {
            config.Schankanlagen = new List<SchankConfig>();
        }

        var saveNeeded = false;

        // Update existing dispensers or create missing ones
        foreach (var schankConfig in config.Schankanlagen)
        {
            // An entry with port 0 gets a port before matching, so it never matches a running
            // dispenser and is created as a new one.
            if (schankConfig.TcpPort == 0)
            {
                schankConfig.TcpPort = FindFreePort();
            }

            var existing = _dispensers.FirstOrDefault(d => d.Config.TcpPort == schankConfig.TcpPort);
            if (existing != null)
            {
                existing.UpdateConfig(schankConfig);
            }
            else
            {
                var newDispenser = new ZenronoSchank(
                    _loggerFactory.CreateLogger<ZenronoSchank>(),
                    _loggerFactory,
                    schankConfig,
                    _configService);
                _dispensers.Add(newDispenser);
            }
        }

        // Remove dispensers that no longer have a config
        var obsolete = _dispensers
            .Where(d => !config.Schankanlagen.Any(c => c.TcpPort == d.Config.TcpPort))
            .ToList();
        // ToList materialises the obsolete set first, because removing from _dispensers while the
        // Where query still enumerates it would throw.
        foreach (var dispenser in obsolete)
        {
            dispenser.Dispose();
            _dispensers.Remove(dispenser);
        }

        // Create new dispensers if needed
        while (_dispensers.Count < config.SchankCount)
        {
            // With two dispensers and SchankCount 4, this adds entries named Schankanlage 3 and
            // Schankanlage 4, each on the next port FindFreePort returns.
            saveNeeded = true;
            var newConfig = new SchankConfig
            {
                TcpPort = FindFreePort(),
                Name = $"Schankanlage {_dispensers.Count + 1}"
            };
            config.Schankanlagen.Add(newConfig);

            var newDispenser = new ZenronoSchank(
                _loggerFactory.CreateLogger<ZenronoSchank>(),
                _loggerFactory,
                newConfig,
                _configService);
            _dispensers.Add(newDispenser);
        }

        // Only the top-up loop sets saveNeeded, so the config is written back only when entries
        // were generated.
        if (saveNeeded)
        {
            _configService.Save(config);
        }
    }

    /// <summary>
    /// Linear search upward from 3010 against the ports of live dispensers; with dispensers on 3010
    /// and 3011 it returns 3012.
    /// </summary>
    private int FindFreePort()
    {
        var port = 3010;
        while (_dispensers.Any(d => d.Config.TcpPort == port))
        {
            port++;
        }
        return port;
    }

    public void Dispose()
    {
        // The _disposed flag makes a second call do nothing.
        if (_disposed) return;

        foreach (var dispenser in _dispensers)
        {
            dispenser.Dispose();
        }
        _dispensers.Clear();

        _configSubscription?.Dispose();
        _disposed = true;
    }
}
