/*
 * API reply envelope whose data payload is a TokenRequestInfo.
 */
namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public class UpdateDatabaseResponse : ApiResponse<TokenRequestInfo>
    {
    }
}
