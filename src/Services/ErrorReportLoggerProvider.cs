using System;
using System.Collections.Concurrent;
using PrisaVan.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Haengt sich an die <see cref="ILogger"/>-Pipeline der Hardware-API und reicht
/// Eintraege ueber <see cref="ErrorReportLogger"/> an die <see cref="IErrorOutbox"/> weiter.
/// </summary>
/// <remarks>
/// Der Provider holt die <see cref="IErrorOutbox"/> NICHT im Konstruktor ueber DI, sondern
/// erst beim ersten Zugriff — dann ist der Host aufgebaut und die Singletons sind aufloesbar.
/// </remarks>
public class ErrorReportLoggerProvider : ILoggerProvider
{
    private readonly System.IServiceProvider _services;
    /// <summary>
    /// One logger per category, reused on repeated CreateLogger calls.
    /// </summary>
    private readonly ConcurrentDictionary<string, ErrorReportLogger> _loggers = new(StringComparer.Ordinal);
    private IErrorOutbox? _outbox;

    public ErrorReportLoggerProvider(System.IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Resolved lazily because the provider is built before the host's singletons can be resolved.
    /// Racing threads may both resolve it, and they get the same singleton.
    /// </summary>
    private IErrorOutbox Outbox => _outbox ??= _services.GetRequiredService<IErrorOutbox>();

    public ILogger CreateLogger(string categoryName)
    {
        // A delegate is handed over instead of the outbox, so creating a logger never forces
        // resolution.
        return _loggers.GetOrAdd(categoryName, name => new ErrorReportLogger(name, () => Outbox));
    }

    public void Dispose()
    {
        _loggers.Clear();
    }
}
