/*
 * Holds the request_state string from the request_info object nested in SerialResponseData.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class TokenRequestInfo
    {
        [JsonPropertyName("request_state")]
        public string RequestState { get; set; }
    }
}
