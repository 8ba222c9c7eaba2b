/*
 * Contract for signing and accepting tokens tied to a subject and role pair.
 */
namespace PrisaVan.Interfaces;

public interface ICouchLocalTokenSigner
{
    bool IsConfigured { get; }
    string Sign(string subject, string role);
    bool Accepts(string token, string subject, string role);
}
