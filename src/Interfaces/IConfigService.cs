/*
 * Contract for the current AppConfig, a stream of config changes, and the ways to save or update
 * it.
 */
using PrisaVan.Models;

namespace PrisaVan.Interfaces;

public interface IConfigService
{
    IObservable<AppConfig> ConfigObservable { get; }
    bool IsIso { get; }
    bool IsAutoInstall { get; }
    bool IsRescueSystem { get; }
    bool Is915 { get; }
    AppConfig CurrentConfig { get; }

    /// <summary>
    /// Speicherung ist für diesen Start gesperrt.
    /// </summary>
    bool SpeichernGesperrt { get; }

    string? DefektSicherung { get; }

    void Save(AppConfig config);
    /// <summary>
    /// The controllers here pass either a changed copy or CurrentConfig itself, and turn false into
    /// an error reply.
    /// </summary>
    bool TrySave(AppConfig config);
    void Update(Action<AppConfig> aendern);
}
