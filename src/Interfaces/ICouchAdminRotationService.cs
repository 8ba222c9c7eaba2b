/*
 * Extends the promoter contract with a preparation step that returns a bool.
 */
namespace PrisaVan.Interfaces;

public interface ICouchAdminRotationService : ICouchAdminPromoter
{
    Task<bool> PrepareAsync();
}
