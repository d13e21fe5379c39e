/*
 * API reply envelope whose data payload is a CsrSettingsUpcCsrData.
 */
namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class CsrUpcSettingsResponse : ApiResponse<CsrSettingsUpcCsrData>
    {
    }
}
