/*
 * API reply envelope whose data payload is a SerialResponseData.
 */
namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class SerialResponse : ApiResponse<SerialResponseData>
    {
    }
}
