/*
 * API reply envelope whose data payload is a CsrSettingsResponseData.
 */
namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class CsrSettingsResponse : ApiResponse<CsrSettingsResponseData>
    {
    }
}
