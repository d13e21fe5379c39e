using Org.BouncyCastle.Asn1.X509;

namespace EnrollmentApp.Core.Certificates.Models;

/// <summary>
/// Properties for a CSR.
/// </summary>
public class CsrProperties
{
    /// <summary>
    /// The subject distinguished name X509 field in the certificate.
    /// </summary>
    public X509Name SubjectDN { get; set; }
    
    /// <summary>
    /// The subject alternative name (SAN), defined as an e-mail address.
    /// </summary>
    public string EmailSAN { get; set; }
    
    /// <summary>
    /// The general key usage extension.
    /// </summary>
    public KeyUsage KeyUsage { get; set; }
    
    /// <summary>
    /// The enhanced key usage extension.
    /// </summary>
    public string[] EnhancedKeyUsageExtension { get; set; }
}
