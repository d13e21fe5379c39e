/*
 * Carries the single certificate string read from the JSON key certificate.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class GenerateCertificateData
    {
        [JsonPropertyName("certificate")]
        public string Certificate { get; set; }
    }
}
