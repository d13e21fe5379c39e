/*
 * Sends a nullable serial string under the JSON key serial.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class SerialRequest
    {
        [JsonPropertyName("serial")]
        public string? Serial { get; set; }
    }
}
