/*
 * Hosts the certificate API server in this process on a free loopback port. Its user list is a
 * temporary copy of the repository's users.json, with every entry's serial replaced. The
 * constructor blocks until the server has started, so BaseUrl is valid as soon as the object
 * exists. CreateServices builds the Core sign-in and certificate services directly against that
 * URL, for tests that bypass the DI container. DisposeAsync stops the server before deleting the
 * copy.
 */
using System.Text.Json.Nodes;
using CertificateApi;
using EnrollmentApp.Core.Authentication;
using EnrollmentApp.Core.Certificates;
using EnrollmentApp.Core.Certificates.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace EnrollmentApp.Tests.Helpers;

/// <summary>
/// The Local Certificate API stand-in hosted in this process on 127.0.0.1, with its users.json
/// where every request is registered for the given device serial.
/// </summary>
public sealed class StandInApi : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>
    /// A new temporary file for each instance, so parallel or repeated instances never share a user
    /// list.
    /// </summary>
    private readonly string _usersFile = Path.GetTempFileName();

    public string BaseUrl { get; }

    public StandInApi(string serial = "0123456789abcdef")
    {
        // Every user gets the same serial. Whichever user signs in is therefore registered for the
        // device under test.
        var users = JsonNode.Parse(File.ReadAllText(Path.Combine(StandInToken.RepositoryRoot, "stubs", "CertificateApi", "users.json")))!.AsArray();
        foreach (var user in users)
            user!["serial"] = serial;
        File.WriteAllText(_usersFile, users.ToJsonString());
        // Port 0 lets the operating system pick a free port.
        _app = CertificateApiServer.Create(["--urls", "http://127.0.0.1:0", "--UsersFile", _usersFile]);
        _app.StartAsync().GetAwaiter().GetResult();
        // The real address is only known after StartAsync, when the chosen port has been bound.
        BaseUrl = _app.Urls.First();
    }

    /// <summary>
    /// Uses the same agent and key values as AppTestContext, so both ways of building the client
    /// send the same headers.
    /// </summary>
    public LocalCertificateApiOptions Options => new() { BaseQscdUrl = BaseUrl, ApiKey = "YOUR_API_KEY", UserAgent = "CertificateInstaller" };

    /// <summary>The Core's sign-in and certificate services, joined as MauiProgram joins them.</summary>
    public (ApiAuthenticationService Authentication, AppUserManager Users, LocalCertificateService Certificates) CreateServices()
    {
        // The chain runs client, sign-in service, state provider, user manager, certificate
        // service. Each one receives the one before, so a sign-in made through Authentication is
        // the one Certificates sees.
        var client = new LocalCertificateClient(NullLogger<LocalCertificateClient>.Instance, Microsoft.Extensions.Options.Options.Create(Options));
        var authentication = new ApiAuthenticationService(NullLogger<ApiAuthenticationService>.Instance, client);
        var stateProvider = new ApiAuthenticationStateProvider(NullLogger<ApiAuthenticationStateProvider>.Instance, authentication);
        var users = new AppUserManager(NullLogger<AppUserManager>.Instance, stateProvider);
        return (authentication, users, new LocalCertificateService(NullLogger<LocalCertificateService>.Instance, users, client));
    }

    public async ValueTask DisposeAsync()
    {
        // The server is disposed first, so it no longer holds the users file when the file is
        // deleted.
        await _app.DisposeAsync();
        File.Delete(_usersFile);
    }
}
