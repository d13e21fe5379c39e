/*
 * Unit tests for the certificate helpers: PEM encoding and decoding of one or several blocks,
 * reading key usage, subject key identifier and repeated name parts from a BouncyCastle
 * certificate built from a .NET self-signed one, and parsing key usage names from a separated
 * string.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EnrollmentApp.Core.Certificates;
using Org.BouncyCastle.Asn1.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace EnrollmentApp.Tests;

public class CertificateRulesTests
{
    [Fact]
    public void PemEncoder_RoundTripsAndCombinesBlocks()
    {
        // Two PEM blocks in a row: Decode keeps each block's bytes apart, while DecodeCombined
        // joins them in order into one array.
        var pem = PemEncoder.Encode(PemTypes.Certificate, [1, 2, 3]) + PemEncoder.Encode(PemTypes.CertificateRequest, [4, 5, 6, 7, 8]);

        Assert.StartsWith("-----BEGIN CERTIFICATE-----", pem);
        Assert.Equal([[1, 2, 3], [4, 5, 6, 7, 8]], PemEncoder.Decode(pem));
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8], PemEncoder.DecodeCombined(pem));
        // Text without any PEM block decodes to an empty result rather than throwing.
        Assert.Empty(PemEncoder.Decode("no pem here"));
        Assert.Empty(PemEncoder.DecodeCombined(""));
    }

    [Fact]
    public void X509Utils_ReadKeyUsageSubjectKeyIdentifierAndRepeatedNames()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=First, OU=A, OU=B, C=DE", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // DecipherOnly sits in the second byte of the key usage bit string, so this checks that
        // both bytes are read: the BouncyCastle value is 0x80 | 0x02 | 0x8000 = 0x8082.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DecipherOnly, true));
        var ski = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
        request.CertificateExtensions.Add(ski);
        var certificate = new BcCertificate(request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)).RawData);

        Assert.Equal(new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.CrlSign | KeyUsage.DecipherOnly), X509Utils.GetKeyUsage(certificate));
        // .NET exposes the identifier as a hex string, so it is turned into bytes to compare with
        // the helper's byte array.
        Assert.Equal(Convert.FromHexString(ski.SubjectKeyIdentifier!), X509Utils.GetSubjectKeyIdentifier(certificate));
        var names = X509Utils.ParseX509Name(certificate.SubjectDN);
        Assert.Equal(["B", "A"], names[X509Name.OU.Id]); // .NET encodes the name from its end
        Assert.Equal(["First"], names[X509Name.CN.Id]);

        // A certificate without extensions gives an empty key usage, not null, but a null subject
        // key identifier.
        var bare = new BcCertificate(new CertificateRequest("CN=Bare", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)).RawData);
        Assert.Equal(new KeyUsage(0), X509Utils.GetKeyUsage(bare));
        Assert.Null(X509Utils.GetSubjectKeyIdentifier(bare));
    }

    [Fact]
    public void KeyUsageConverter_MapsNamesAndIgnoresUnknownTokens()
    {
        // Spaces around the separator are ignored, and a repeated name only sets its flag once.
        Assert.Equal(new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment),
            KeyUsageConverter.FromSeparatedString('|', "CERT_DIGITAL_SIGNATURE_KEY_USAGE | CERT_KEY_ENCIPHERMENT_KEY_USAGE|CERT_DIGITAL_SIGNATURE_KEY_USAGE"));
        // Unknown names are skipped, and a string of nothing but unknown names gives an empty key
        // usage.
        Assert.Equal(new KeyUsage(KeyUsage.CrlSign), KeyUsageConverter.FromSeparatedString(',', "CERT_OFFLINE_CRL_SIGN_KEY_USAGE,UNKNOWN"));
        Assert.Equal(new KeyUsage(0), KeyUsageConverter.FromSeparatedString('|', "UNKNOWN"));
        // An empty string is not treated like an unknown name; it throws ArgumentException.
        Assert.Throws<ArgumentException>(() => KeyUsageConverter.FromSeparatedString('|', ""));
    }
}
