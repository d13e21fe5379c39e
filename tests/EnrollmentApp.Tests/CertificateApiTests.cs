/*
 * Drives the authentication, user and certificate services that StandInApi.CreateServices returns:
 * sign-in and sign-out, the serial check, CSR settings, certificate creation and the personal
 * certificate store. Most calls act for the signed-in user, so the tests sign in first and switch
 * users by signing in again under another reference.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EnrollmentApp.Core.Authentication;
using EnrollmentApp.Core.Certificates;
using EnrollmentApp.Tests.Helpers;
using Org.BouncyCastle.Asn1.X509;

namespace EnrollmentApp.Tests;

public class CertificateApiTests
{
    /// <summary>
    /// Makes a PEM CSR for a fresh 2048-bit RSA key, with a non-repudiation key usage, for the
    /// creation calls to sign.
    /// </summary>
    private static string Csr(string subject)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation, false));
        return request.CreateSigningRequestPem();
    }

    [Fact]
    public async Task SignIn_GivesTheUserOrTheReasonItFailed()
    {
        await using var api = new StandInApi();
        var (authentication, users, _) = api.CreateServices();

        // An unknown reference and a wrong password are both expected to come back as
        // WrongCredentials, so the result does not reveal which one was wrong.
        Assert.Equal(AuthenticationResult.WrongCredentials, await authentication.AuthenticateAsync("REF-1001", "wrong"));
        Assert.Equal(AuthenticationResult.WrongCredentials, await authentication.AuthenticateAsync("REF-9999", "Secret-1001"));
        // Both of these references are expected to be refused as CredentialsExpired.
        Assert.Equal(AuthenticationResult.CredentialsExpired, await authentication.AuthenticateAsync("REF-3003", "Secret-3003"));
        Assert.Equal(AuthenticationResult.CredentialsExpired, await authentication.AuthenticateAsync("REF-4004", "Secret-4004"));
        Assert.Equal(AuthenticationResult.Success, await authentication.AuthenticateAsync("REF-1001", "Secret-1001"));

        Assert.Equal("Erika", authentication.CurrentUser.FindFirst(ClaimTypes.GivenName)!.Value);
        var user = await users.GetUserAsync();
        Assert.Equal(("Erika", "Muster", "erika.muster@example.org", false), (user!.FirstName, user.LastName, user.Email, user.IsUpc));
        Assert.NotNull(user.AccessToken);

        await authentication.SignOutAsync();
        Assert.False(authentication.CurrentUser.Identity?.IsAuthenticated ?? false);
        // After sign-out, the user record is still returned but carries no access token.
        Assert.Null((await users.GetUserAsync())!.AccessToken);
    }

    [Fact]
    public async Task SerialAndCsrSettings_ComeForTheSignedInUser()
    {
        await using var api = new StandInApi("abc123");
        var (authentication, _, certificates) = api.CreateServices();
        // Checking a serial before anyone has signed in must throw rather than answer false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => certificates.VerifySerialAsync("abc123"));
        await authentication.AuthenticateAsync("REF-1001", "Secret-1001");

        Assert.True(await certificates.VerifySerialAsync("abc123"));
        Assert.False(await certificates.VerifySerialAsync("other"));

        var settings = (await certificates.GetCsrSettingsAsync())!;
        Assert.False(settings.IsUpc);
        // The CSR settings come from the server's CSR data for the signed-in user, turned into a
        // BouncyCastle X509Name, key usage flags and EKU strings.
        Assert.Equal("CN=Erika Muster,GIVENNAME=Erika,SURNAME=Muster,C=DE", settings.Csr.SubjectDN.ToString());
        Assert.Equal("erika.muster@example.org", settings.Csr.EmailSAN);
        Assert.Equal(new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation), settings.Csr.KeyUsage);
        // These are the well-known OIDs for e-mail protection and client authentication, written
        // in the "OID = " form that the settings hold.
        Assert.Equal(["OID = 1.3.6.1.5.5.7.3.4", "OID = 1.3.6.1.5.5.7.3.2"], settings.Csr.EnhancedKeyUsageExtension);

        // Signing in as another reference switches the user that the next calls act for.
        await authentication.AuthenticateAsync("REF-2002", "Secret-2002");
        var upc = (await certificates.GetCsrSettingsAsync())!;
        Assert.True(upc.IsUpc);
        // The UPC user gets a second CSR with its own subject alongside the first.
        Assert.Equal("CN=Max Beispiel UPC,GIVENNAME=Max,SURNAME=Beispiel,C=DE", upc.UpcCsr.SubjectDN.ToString());
        Assert.Equal(new KeyUsage(KeyUsage.NonRepudiation), upc.Csr.KeyUsage);
    }

    [Fact]
    public async Task CreateCertificate_IssuesOneOrTwoAndClosesTheRequest()
    {
        await using var api = new StandInApi();
        var (authentication, _, certificates) = api.CreateServices();
        await authentication.AuthenticateAsync("REF-1001", "Secret-1001");

        // A string that is not a CSR yields null instead of a certificate.
        Assert.Null(await certificates.CreateCertificateAsync(new CertificateCreationOptions { Csr = "not a csr" }));
        var single = await certificates.CreateCertificateAsync(new CertificateCreationOptions { Csr = Csr("CN=Erika Muster") });

        using var issued = X509Certificate2.CreateFromPem(single!.Certificate);
        Assert.Equal("CN=Erika Muster", issued.Subject);
        // The issuer shows that the certificate was signed by the certificate authority the server
        // made at start.
        Assert.Equal("CN=Local Certificate API Stand-in CA", issued.Issuer);
        Assert.False(single.IsUpc);
        // The test expects creation to close the request, so signing in again with the same
        // reference is refused as CredentialsExpired.
        Assert.Equal(AuthenticationResult.CredentialsExpired, await authentication.AuthenticateAsync("REF-1001", "Secret-1001"));

        await authentication.AuthenticateAsync("REF-2002", "Secret-2002");
        // For a UPC user, both CSRs are sent in one call and two certificates come back.
        var both = await certificates.CreateCertificateAsync(new CertificateCreationOptions { Csr = Csr("CN=Max"), UpcCsr = Csr("CN=Max UPC") });
        Assert.True(both!.IsUpc);
        Assert.Equal("CN=Max UPC", X509Certificate2.CreateFromPem(both.UpcCertificate).Subject);
    }

    [Fact]
    public async Task CertificateStore_HoldsAnInstalledCertificate()
    {
        await using var api = new StandInApi();
        var (_, _, certificates) = api.CreateServices();
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest($"CN=Store {Guid.NewGuid()}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        // Reloading from RawData gives a copy without the private key, which is what the service
        // is handed to store.
        using var publicOnly = X509CertificateLoader.LoadCertificate(certificate.RawData);
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            // Creates the store on a machine that has none yet.
            store.Open(OpenFlags.ReadWrite);
            store.Add(publicOnly);
            store.Remove(publicOnly);
        }

        // StoreCertificateAsync must report success, and GetCertificatesAsync must then list the
        // certificate by its thumbprint.
        Assert.True(await certificates.StoreCertificateAsync(publicOnly));

        var stored = await certificates.GetCertificatesAsync();
        Assert.Contains(stored, c => c.Thumbprint == certificate.Thumbprint);
        // Removes the certificate again so that the user's personal store is left as the test
        // found it.
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(publicOnly);
        }
    }
}
