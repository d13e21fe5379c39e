/*
 * Minimal response shape: an integer status plus an optional code string.
 */
namespace EnrollmentApp.Core.Certificates.Api.Models
{
    public interface IApiResponse
    {
        public int Status { get; set; }
        public string? Code { get; set; }
    }
}
