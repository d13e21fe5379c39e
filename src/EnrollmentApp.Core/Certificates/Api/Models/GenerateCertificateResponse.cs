/*
 * API reply envelope whose data payload is a single string.
 */
namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class GenerateCertificateResponse : ApiResponse<string>
    {
    }
}
