/*
 * Custom claim type names for the token, secret and UPC values that ApiAuthenticationService
 * stores.
 */
using System.Security.Claims;

namespace EnrollmentApp.Core.Authentication
{
    public class AppClaimTypes
    {
        public const string AccessToken = "ua_token";
        public const string Secret = "secret";
        public const string Upc = "upc";
    }
}
