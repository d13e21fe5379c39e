/*
 * Holds two CSR settings entries of the same type, read from the JSON keys csr1 and csr2.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class CsrSettingsUpcCsrData
    {
        [JsonPropertyName("csr1")]
        public CsrSettingsResponseData Csr1 { get; set; }
        
        [JsonPropertyName("csr2")]
        public CsrSettingsResponseData Csr2 { get; set; }
    }
}
