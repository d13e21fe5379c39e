/*
 * Maps JSON family_name and given_name onto LastName and FirstName, and reads the nested
 * request_info object as a TokenRequestInfo.
 */
using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class SerialResponseData
    {
        [JsonPropertyName("family_name")]
        public string LastName { get; set; }
        
        [JsonPropertyName("given_name")]
        public string FirstName { get; set; }

        [JsonPropertyName("request_info")]
        public TokenRequestInfo RequestInfo { get; set; }
    }
}
