/*
 * Builds an ApplicationUser from the signed-in principal's claims, and declares the
 * AuthenticationResult outcomes. GetUserAsync asks the injected AuthenticationStateProvider for
 * the current state on every call. It then walks the claims once, copying each recognised claim
 * type onto the matching property, and caches nothing between calls.
 */
using System;
using System.Security.Claims;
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

        /// <summary>
        /// Returns null only when the provider yields a null state. A principal with no matching
        /// claims still produces a user whose properties stay unset.
        /// </summary>
        public async Task<ApplicationUser?> GetUserAsync()
        {
            var state = await _authenticationStateProvider.GetAuthenticationStateAsync();

            if (state is null)
                return null;

            var appUser = new ApplicationUser();
            foreach (var claim in state.User.Claims)
            {
                // Unlisted claim types are skipped. If a type repeats, the later claim overwrites
                // the earlier value.
                switch (claim.Type)
                {
                    case ClaimTypes.GivenName:
                        appUser.FirstName = claim.Value;
                        break;

                    case ClaimTypes.Surname:
                        appUser.LastName = claim.Value;
                        break;

                    case ClaimTypes.Email:
                        appUser.Email = claim.Value;
                        break;

                    case AppClaimTypes.AccessToken:
                        appUser.AccessToken = claim.Value;
                        break;

                    case AppClaimTypes.Secret:
                        appUser.UserSecret = claim.Value;
                        break;

                    case AppClaimTypes.Upc:
                        // Boolean.TryParse accepts True or False in any casing. A value such as 1
                        // throws and aborts the whole lookup instead of defaulting to false.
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
