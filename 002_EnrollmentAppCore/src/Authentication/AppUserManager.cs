using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EnrollmentApp.Core.Models;
using Microsoft.AspNetCore.Components.Authorization;

namespace EnrollmentApp.Core.Authentication
{
    public class AppUserManager
    {
        private readonly ILogger<AppUserManager> _logger;
        private readonly AuthenticationStateProvider _authenticationStateProvider;

        public AppUserManager(ILogger<AppUserManager> logger,
            AuthenticationStateProvider authenticationStateProvider)
        {
            _logger = logger;
            _authenticationStateProvider = authenticationStateProvider;
        }

        public async Task<ApplicationUser?> GetUserAsync()
        {
            var state = await _authenticationStateProvider.GetAuthenticationStateAsync();

            if (state is null)
                return null;

            var appUser = new ApplicationUser();
            foreach (var claim in state.User.Claims)
            {
                switch (claim.Type)
                {
                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname":
                        appUser.FirstName = claim.Value;
                        break;

                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname":
                        appUser.LastName = claim.Value;
                        break;

                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress":
                        appUser.Email = claim.Value;
                        break;

                    case "ua_token":
                        appUser.AccessToken = claim.Value;
                        break;

                    case "secret":
                        appUser.UserSecret = claim.Value;
                        break;

                    case "upc":
                        if (!Boolean.TryParse(claim.Value, out var isUpc))
                        {
                            throw new InvalidOperationException("Corrupted user.");
                        }

                        appUser.IsUpc = isUpc;
                        break;
                }
            }

            return appUser;
        }
    }

    public enum AuthenticationResult
    {
        Success,
        WrongCredentials,
        CredentialsExpired,
        GeneralFailure
    }
}
