/*
 * API reply envelope whose data payload is a GenerateCertificateUpcData.
 */
namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class GenerateCertificateUpcResponse : ApiResponse<GenerateCertificateUpcData>
    {
    }
}
