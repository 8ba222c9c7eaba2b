using System.Security.Cryptography;
using System.Text;

namespace PrisaVan.Services.Update;

/// <summary>
/// Verifies RSA/SHA-256 signatures (PKCS#1 v1.5) over a manifest's canonical JSON string.
/// </summary>
public class UpdateSignatureVerifier : IDisposable
{
    private readonly RSA? _rsa;

    public UpdateSignatureVerifier(string publicKeyPem)
    {
        // An unparsable key leaves _rsa null, so every later Verify returns false instead of the
        // constructor throwing.
        try
        {
            var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem.AsSpan());
            _rsa = rsa;
        }
        catch (Exception)
        {
            _rsa = null;
        }
    }

    /// <summary>
    /// Verifies the signature of the canonical JSON manifest string.
    /// </summary>
    /// <param name="canonicalJson">The manifest's canonical JSON string.</param>
    /// <param name="signatureBase64">The base64-encoded signature to verify.</param>
    /// <returns>True if the signature is valid, false otherwise.</returns>
    public bool Verify(string canonicalJson, string signatureBase64)
    {
        // Empty manifest or signature counts as invalid rather than being checked.
        if (_rsa is null || string.IsNullOrEmpty(canonicalJson) || string.IsNullOrEmpty(signatureBase64))
            return false;

        try
        {
            // The signature covers the exact UTF-8 bytes of the canonical string, so any change in
            // whitespace or key order makes it fail.
            var bytes = Encoding.UTF8.GetBytes(canonicalJson);
            var sig = Convert.FromBase64String(signatureBase64);
            return _rsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception)
        {
            // Malformed base64 and crypto errors are reported as an invalid signature, never as an
            // exception.
            return false;
        }
    }

    public void Dispose()
    {
        _rsa?.Dispose();
    }
}
