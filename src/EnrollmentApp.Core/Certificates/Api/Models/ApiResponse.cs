/*
 * Generic JSON envelope for API replies: a numeric status, an optional code and a typed data
 * payload, under lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class ApiResponse<TData> : IApiResponse
    {
        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("data")]
        public TData? Data { get; set; }
    }
}
