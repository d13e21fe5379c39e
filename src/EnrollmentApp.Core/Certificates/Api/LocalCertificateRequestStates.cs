/*
 * String literals for a finished certificate request state and for the error codes a certificate
 * response can carry. Both classes are internal to this assembly.
 */
namespace EnrollmentApp.Core.Certificates.Api
{
    internal static class LocalCertificateRequestStates
    {
        public const string Done = "done";
    }

    internal static class LocalCertificateResponseCodes
    {
        public const string UserNotFound = "USER_NOT_FOUND";
        public const string ReferenceExpired = "REFERENCE_EXPIRED";
        public const string WrongCredentials = "WRONG_MAIL_OR_PW";
        public const string CertificateAlreadyCreated = "CERTIFICATE_ALREADY_CREATED";
        public const string RequestNotFound = "REQUEST_NOT_FOUND";
        public const string UserNotAuthenticated = "USER_NOT_AUTHENTICATED";
    }
}
