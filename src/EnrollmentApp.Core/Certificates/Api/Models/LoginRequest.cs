/*
 * Login body serialized to JSON: a reference and a password, both required and set only during
 * initialization.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class LoginRequest
    {
        [JsonPropertyName("reference")]
        public required string Reference { get; init; }

        [JsonPropertyName("password")]
        public required string Password { get; init; }
    }
}
