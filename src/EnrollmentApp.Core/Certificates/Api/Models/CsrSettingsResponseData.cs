/*
 * Deserialized CSR settings payload: subject and email as plain strings, with key usage and
 * extended key usages optional and read from snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class CsrSettingsResponseData
    {
        [JsonPropertyName("subject")]
        public string Subject { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }

        [JsonPropertyName("key_usage")]
        public string? KeyUsage { get; set; }

        [JsonPropertyName("enhanced_key_usage")]
        public string[]? EnhancedKeyUsageExtension { get; set; }
    }
}
