/*
 * Exercises the enrollment page handler from end to end, with a fresh token, the in-process
 * certificate API, and the app's services taken from AppTestContext. Each test signs in through
 * ApiAuthenticationService and then calls EnrollAsync with the token's user PIN. The handler
 * depends on that sign-in. Each test then checks both the returned result and what the token holds
 * afterwards.
 */
using EnrollmentApp.Core.Authentication;
using EnrollmentApp.Handlers;
using EnrollmentApp.Tests.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace EnrollmentApp.Tests;

public class EnrollmentHandlerTests
{
    [Fact]
    public async Task Handler_EnrollsBothCertificatesOfAUpcUser()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();
        // The API registers every request for this device's serial, so the handler finds the token
        // registered. The second test breaks exactly this match.
        await using var api = new StandInApi(device.SerialNumber!);
        await using var context = new AppTestContext(api);
        var authentication = context.Services.GetRequiredService<ApiAuthenticationService>();
        var handler = context.Services.GetRequiredService<EnrollCertificatePageHandler>();

        // The sign-in has to come before EnrollAsync. The test expects this user's request to
        // yield two certificates, compared by sorted common name.
        await authentication.AuthenticateAsync("REF-2002", "Secret-2002");
        var result = await handler.EnrollAsync(device, StandInToken.UserPin);

        Assert.True(result.Succeeded);
        Assert.Null(result.Warnings);
        Assert.Equal(["Max Beispiel", "Max Beispiel UPC"], (await device.GetCertificatesAsync())!.Select(c => c.CommonName).Order());
    }

    [Fact]
    public async Task Handler_RefusesAnUnregisteredToken()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();
        // The serial here differs from the token's own, so the registry check fails before
        // anything is written to the token.
        await using var api = new StandInApi("another-serial");
        await using var context = new AppTestContext(api);
        var authentication = context.Services.GetRequiredService<ApiAuthenticationService>();
        var handler = context.Services.GetRequiredService<EnrollCertificatePageHandler>();
        await authentication.AuthenticateAsync("REF-1001", "Secret-1001");

        var result = await handler.EnrollAsync(device, StandInToken.UserPin);

        Assert.False(result.Succeeded);
        Assert.Equal("This device is not registered for your request.", result.Error);
        // A token without certificates reports null rather than an empty list, so null proves that
        // nothing was imported.
        Assert.Null(await device.GetCertificatesAsync());
    }
}
