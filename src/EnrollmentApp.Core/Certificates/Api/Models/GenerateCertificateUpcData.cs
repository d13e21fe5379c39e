/*
 * Carries two certificate strings, read from the JSON keys certificate1 and certificate2 of one
 * payload.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class GenerateCertificateUpcData
    {
        [JsonPropertyName("certificate1")]
        public string Certificate1 { get; set; }

        [JsonPropertyName("certificate2")]
        public string Certificate2 { get; set; }
    }
}
