/*
 * Contract for one asynchronous promotion step that reports a RotationOutcome.
 */
namespace PrisaVan.Interfaces;

public interface ICouchAdminPromoter
{
    Task<RotationOutcome> PromoteAsync();
}
