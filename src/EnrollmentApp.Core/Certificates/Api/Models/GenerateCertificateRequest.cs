/*
 * Sends one CSR under the uppercase JSON key CSR; required, so callers must set it.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class GenerateCertificateRequest
    {
        [JsonPropertyName("CSR")]
        public required string Csr { get; init; }
    }
}
