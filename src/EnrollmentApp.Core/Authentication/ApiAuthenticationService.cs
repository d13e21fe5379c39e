/*
 * Signs a user in against the local certificate API and keeps the outcome as a claims principal.
 * AuthenticateAsync calls LocalCertificateClient.LoginAsync and turns each kind of failure into an
 * AuthenticationResult. On success it builds claims from the returned data and assigns
 * CurrentUser. Every assignment to CurrentUser, including the one in SignOutAsync, raises
 * UserChanged, which ApiAuthenticationStateProvider listens to.
 */
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using EnrollmentApp.Core.Certificates.Api;

namespace EnrollmentApp.Core.Authentication
{
    public class ApiAuthenticationService
    {
        private readonly ILogger<ApiAuthenticationService> _logger;
        private readonly LocalCertificateClient _certificateClient;

        /// <summary>
        /// Raised on every set of CurrentUser, even when the value is unchanged. After sign-out the
        /// argument is null, not the empty principal that the getter returns.
        /// </summary>
        public event Action<ClaimsPrincipal>? UserChanged;

        /// <summary>
        /// Used as the identity's authentication type. A non-empty type is what makes
        /// ClaimsIdentity.IsAuthenticated true.
        /// </summary>
        public const string AuthenticationType = "LocalCertApi";

        private ClaimsPrincipal? _currentUser;

        public ClaimsPrincipal CurrentUser
        {
            get
            {
                // Never returns null. While no user is set, each call returns a new principal with
                // no identities, which counts as not authenticated.
                return _currentUser ?? new ClaimsPrincipal();
            }
            set
            {
                _currentUser = value;
                UserChanged?.Invoke(_currentUser);
            }
        }

        public ApiAuthenticationService(ILogger<ApiAuthenticationService> logger, LocalCertificateClient certificateClient)
        {
            _logger = logger;
            _certificateClient = certificateClient;
        }

        public async Task<AuthenticationResult> AuthenticateAsync(string userIdentifier, string password)
        {
            var userLoginResponse = await _certificateClient.LoginAsync(userIdentifier, password);
            // The client returns null for any transport, empty-body or JSON failure, so all of
            // these end as GeneralFailure.
            if (userLoginResponse == null)
            {
                return AuthenticationResult.GeneralFailure;
            }

            // Any status other than 1 is a failure, and the code then picks the result. Three
            // codes map to WrongCredentials, two map to CredentialsExpired, and any other code
            // maps to GeneralFailure.
            if (userLoginResponse.Status != 1)
            {
                switch (userLoginResponse.Code)
                {
                    case LocalCertificateResponseCodes.WrongCredentials:
                        _logger.LogWarning("User entered wrong credentials");
                        return AuthenticationResult.WrongCredentials;
                    
                    case LocalCertificateResponseCodes.RequestNotFound:
                        _logger.LogWarning("The request does not exist");
                        return AuthenticationResult.WrongCredentials;

                    case LocalCertificateResponseCodes.UserNotFound:
                        _logger.LogWarning("The request does not contain a user");
                        return AuthenticationResult.WrongCredentials;

                    case LocalCertificateResponseCodes.ReferenceExpired:
                        _logger.LogWarning("The credentials have expired");
                        return AuthenticationResult.CredentialsExpired;
                    
                    case LocalCertificateResponseCodes.CertificateAlreadyCreated:
                        _logger.LogWarning("Cannot login because associated certificate has already been created");
                        return AuthenticationResult.CredentialsExpired;

                    default:
                        _logger.LogWarning("Unknown response code: {Code}", userLoginResponse.Code);
                        return AuthenticationResult.GeneralFailure;
                }
            }

            // A success status without data still fails, and CurrentUser is left as it was.
            if (userLoginResponse.Data == null)
            {
                return AuthenticationResult.GeneralFailure;
            }

            var userData = userLoginResponse.Data;

            // Claim rejects a null value, so a missing name, email, token or secret throws here
            // instead of returning a result.
            var userClaims = new List<Claim>
            {
                new Claim(ClaimTypes.GivenName, userData.FirstName),
                new Claim(ClaimTypes.Surname, userData.LastName),
                new Claim(ClaimTypes.Email, userData.Email),
                new Claim(AppClaimTypes.Upc, userData.Upc.ToString()),
                new Claim(AppClaimTypes.AccessToken, userData.UserAccessToken),
                new Claim(AppClaimTypes.Secret, userData.UserSecret),
            };
            var identity = new ClaimsIdentity(userClaims, AuthenticationType);

            // Setting the property rather than the field raises UserChanged, and that is how the
            // state provider learns of the new user.
            CurrentUser = new ClaimsPrincipal(identity);

            _logger.LogInformation("Created user principal for: {FirstName} {LastName}", userData.FirstName,
                userData.LastName);

            return AuthenticationResult.Success;
        }

        public Task SignOutAsync()
        {
            // Clearing the field makes the getter fall back to an empty principal and raises
            // UserChanged with null.
            CurrentUser = null!;
            return Task.CompletedTask;
        }
    }
}
