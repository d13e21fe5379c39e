/*
 * Sends two CSR strings under the uppercase keys CSR1 and CSR2; both are required and set only at
 * initialization.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class GenerateCertificateUpcRequest
    {
        [JsonPropertyName("CSR1")]
        public required string Csr1 { get; init; }
        
        [JsonPropertyName("CSR2")]
        public required string Csr2 { get; init; }
    }
}
