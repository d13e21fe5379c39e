/*
 * Provides a process-wide test CA. One RSA key and a self-signed root are created once in static
 * initializers. Sign turns a PEM CSR produced on the token into a certificate issued by that root,
 * which tests can then import.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EnrollmentApp.Tests.Helpers;

/// <summary>
/// Signs CSRs in tests that need a certificate for a key on the token.
/// </summary>
public static class TestCertificateAuthority
{
    /// <summary>
    /// Shared by the root and every certificate issued, since Create signs with the issuer's
    /// private key.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly X509Certificate2 Root = CreateRoot();

    private static X509Certificate2 CreateRoot()
    {
        var request = new CertificateRequest("CN=Test CA", Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the root as a CA with no path length limit, and marks the extension as critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // Validity starts a day in the past, so the root is already valid the moment it is made.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    public static X509Certificate2 Sign(string csrPem)
    {
        // Loading validates the CSR's signature. The unsafe-extensions option carries the
        // requested extensions over into the issued certificate.
        var request = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        // Eight random bytes serve as the serial number, so repeated signings get distinct
        // serials.
        return request.Create(Root, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
    }
}
