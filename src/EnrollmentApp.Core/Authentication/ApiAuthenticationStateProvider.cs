/*
 * Feeds ApiAuthenticationService's user into Blazor authorization. It builds an
 * AuthenticationState lazily on the first request, caches it, and rebuilds and broadcasts it
 * whenever the service raises UserChanged.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;

namespace EnrollmentApp.Core.Authentication
{
    public class ApiAuthenticationStateProvider : AuthenticationStateProvider
    {
        private readonly ILogger<ApiAuthenticationStateProvider> _logger;

        private readonly ApiAuthenticationService _authenticationService;
        protected AuthenticationState CurrentUser;

        public ApiAuthenticationStateProvider(ILogger<ApiAuthenticationStateProvider> logger, ApiAuthenticationService authenticationService)
        {
            _logger = logger;

            _authenticationService = authenticationService;
            // The service keeps this handler attached, so every later set of CurrentUser reaches
            // this provider.
            _authenticationService.UserChanged += OnNewUser;
        }

        private void OnNewUser(System.Security.Claims.ClaimsPrincipal user)
        {
            // Reads the service's getter rather than the argument, so the null sent on sign-out
            // becomes an empty, unauthenticated principal.
            CurrentUser = new AuthenticationState(_authenticationService.CurrentUser);
            NotifyAuthenticationStateChanged(Task.FromResult(CurrentUser));
        }

        public override Task<AuthenticationState> GetAuthenticationStateAsync()
        {
            if (CurrentUser == null)
            {
                CurrentUser = new AuthenticationState(_authenticationService.CurrentUser);
            }

            return Task.FromResult(CurrentUser);
        }
    }
}
