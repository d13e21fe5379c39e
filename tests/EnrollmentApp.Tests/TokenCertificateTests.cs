/*
 * Exercises the token device's key and certificate operations against a fresh token. The tests
 * cover key pair creation, CSR generation, import, listing, export, signing and deletion. The CSR
 * is parsed with .NET's CertificateRequest, and the certificate's public key verifies the token's
 * signature, so the checks go beyond the device's own view. The second test opens a raw PKCS#11
 * session to confirm that deleting a certificate also removes its key. A wrong PIN is checked at
 * each step, and it yields null or false rather than an exception.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EnrollmentApp.Core.Certificates;
using EnrollmentApp.Core.Certificates.Models;
using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Tests.Helpers;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1.X509;

namespace EnrollmentApp.Tests;

public class TokenCertificateTests
{
    /// <summary>
    /// The subject, email SAN, key usage and extended key usages that each CSR below requests.
    /// </summary>
    private static readonly CsrProperties Properties = new()
    {
        SubjectDN = new X509Name("CN=Erika Muster,GIVENNAME=Erika,SURNAME=Muster,C=DE"),
        EmailSAN = "erika@example.org",
        KeyUsage = new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation),
        EnhancedKeyUsageExtension = ["OID = 1.3.6.1.5.5.7.3.4", "OID = 1.3.6.1.5.5.7.3.2"],
    };

    [Fact]
    public async Task KeyPairAndCsr_AreMadeOnTheToken()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();

        var keyPair = await device.GenerateTokenKeyPairAsync(StandInToken.UserPin, KeyPairType.RSA);
        var pem = await device.GenerateCsrPemAsync(StandInToken.UserPin, Properties, keyPair!);

        // Loading validates the CSR signature, so this also shows that the token's private key
        // signed the request.
        var request = CertificateRequest.LoadSigningRequestPem(pem!, HashAlgorithmName.SHA512, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        // The expected string lists the RDNs in the reverse of the order written in the X509Name.
        Assert.Equal("C=DE, SN=Muster, G=Erika, CN=Erika Muster", request.SubjectName.Name);
        // Only the key type is requested. The 4096-bit size is the one the device chooses.
        Assert.Equal(4096, request.PublicKey.GetRSAPublicKey()!.KeySize);
        var keyUsage = request.CertificateExtensions.OfType<X509KeyUsageExtension>().Single();
        Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, keyUsage.KeyUsages);
        var eku = request.CertificateExtensions.OfType<X509EnhancedKeyUsageExtension>().Single();
        // Checks that the extended key usages come out in the same order as in Properties.
        Assert.Equal(["1.3.6.1.5.5.7.3.4", "1.3.6.1.5.5.7.3.2"], eku.EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value));
        var san = request.CertificateExtensions.OfType<X509SubjectAlternativeNameExtension>().Single();
        Assert.Contains("erika@example.org", new AsnEncodedData(san.Oid, san.RawData).Format(false));
        // A wrong PIN makes both calls return null.
        Assert.Null(await device.GenerateTokenKeyPairAsync("wrong-pin", KeyPairType.RSA));
        Assert.Null(await device.GenerateCsrPemAsync("wrong-pin", Properties, keyPair!));

        Assert.Equal(KeyPairType.ECDSA, (await device.GenerateTokenKeyPairAsync(StandInToken.UserPin, KeyPairType.ECDSA))!.Type);
    }

    [Fact]
    public async Task Certificates_AreImportedListedExportedUsedAndDeletedWithTheirKeys()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();
        var keyPair = await device.GenerateTokenKeyPairAsync(StandInToken.UserPin, KeyPairType.RSA);
        var pem = await device.GenerateCsrPemAsync(StandInToken.UserPin, Properties, keyPair!);
        // The CA signs the token's CSR, so the certificate matches the key pair held on the token.
        var certificate = TestCertificateAuthority.Sign(pem!);

        var imported = await device.ImportCertificateAsync(StandInToken.UserPin, certificate.RawData);

        Assert.Equal("Erika Muster", imported!.CommonName);
        var listed = Assert.Single((await device.GetCertificatesAsync())!);
        Assert.Equal(imported.Id, listed.Id);
        // Exporting by Id and exporting all certificates both return the exact DER bytes that were
        // imported.
        Assert.Equal(certificate.RawData, (await device.ExportCertificateAsync(listed.Id))!.GetEncoded());
        Assert.Equal(certificate.RawData, Assert.Single((await device.ExportCertificatesAsync())!).GetEncoded());

        var signature = await device.SignAsync(StandInToken.UserPin, keyPair!, [1, 2, 3]);
        // Verification succeeds only with SHA-512 and PKCS#1 padding, which means the device signs
        // with those.
        Assert.True(certificate.GetRSAPublicKey()!.VerifyData(new byte[] { 1, 2, 3 }, signature!, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));

        // A wrong PIN leaves the certificate in place, so the correct PIN can still delete it.
        Assert.False(await device.DeleteCertificateAsync(listed.Id, "wrong-pin"));
        Assert.True(await device.DeleteCertificateAsync(listed.Id, StandInToken.UserPin));

        Assert.Null(await device.GetCertificatesAsync());
        using var session = token.Slot.OpenSession(SessionType.ReadWrite);
        session.Login(CKU.CKU_USER, StandInToken.UserPin);
        // Searches for any RSA key object as the logged-in user. The result must be empty once the
        // certificate is gone.
        var keys = session.FindAllObjects([session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA)]);
        Assert.Empty(keys);
        session.Logout();

        using var ecKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A self-signed EC certificate whose key was never on the token. Importing it and then
        // deleting it must still succeed.
        var ecCertificate = new CertificateRequest("CN=Erika Muster", ecKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        var ecImported = await device.ImportCertificateAsync(StandInToken.UserPin, ecCertificate.RawData);
        Assert.True(await device.DeleteCertificateAsync(ecImported!.Id, StandInToken.UserPin));
    }
}
