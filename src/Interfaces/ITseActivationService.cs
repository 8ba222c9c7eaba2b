namespace PrisaVan.Interfaces;

/// <summary>Aktiviert eine eingesteckte TSE und behandelt ihr Entfernen.</summary>
public interface ITseActivationService
{
    /// <summary>Eine TSE wurde unter diesem Gerätenamen eingesteckt.</summary>
    Task OnTsePluggedAsync(string devname);

    /// <summary>Die TSE wurde entfernt.</summary>
    Task OnTseUnpluggedAsync();
}
