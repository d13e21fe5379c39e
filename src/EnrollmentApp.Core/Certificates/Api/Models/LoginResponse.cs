/*
 * API reply envelope whose data payload is an ApiUserData.
 */
namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class LoginResponse : ApiResponse<EnrollmentApp.Core.Certificates.Models.ApiUserData>
    {
    }
}
