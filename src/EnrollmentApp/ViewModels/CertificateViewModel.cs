using EnrollmentApp.Core.Pkcs;

namespace EnrollmentApp.ViewModels;

/// <summary>
/// A certificate on the token as the certificates table shows it.
/// </summary>
public class CertificateViewModel
{
    public string? Subject { get; set; }
    public string? Issuer { get; set; }
    public string? NotBefore { get; set; }
    public string? NotAfter { get; set; }
    public string? KeyUsages { get; set; }
    public string? ExtendedKeyUsages { get; set; }
    public required CertificateInfo CertificateInfo { get; init; }
}
