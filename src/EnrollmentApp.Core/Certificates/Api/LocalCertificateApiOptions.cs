/*
 * Settings for LocalCertificateClient; BaseQscdUrl must be non-blank or the client constructor
 * throws.
 */
namespace EnrollmentApp.Core.Certificates.Api
{
    public class LocalCertificateApiOptions
    {
        public string BaseQscdUrl { get; set; }
        
        public string? UserAgent { get; set; }

        public string? ApiKey { get; set; }
    }
}
