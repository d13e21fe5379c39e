/*
 * Renders the app's screens with bUnit and drives them as a user would: the home page's
 * prerequisite and device cards, the device picker's search and refresh, the token initialization
 * stepper, sign-in, and certificate enrollment. Tests that touch a token build devices over
 * StandInToken's slots. Tests that need the certificate server pass a StandInApi into
 * AppTestContext. StartWithDevicesAsync yields the app state that each page is rendered with, and
 * outcomes are checked both in the markup and afterwards on the token or the services.
 */
using Bunit;
using EnrollmentApp.Components;
using EnrollmentApp.Core.Authentication;
using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Handlers;
using EnrollmentApp.Pages;
using EnrollmentApp.Tests.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace EnrollmentApp.Tests;

public class AppScreensTests
{
    /// <summary>
    /// The stepper keeps every step's inputs in the DOM, so a step counts as hidden when some
    /// ancestor div carries the hidden attribute; Closest gives null when none does.
    /// </summary>
    private static bool IsHidden(IRenderedComponent<InitTokenPage> page, string inputId) =>
        page.Find($"#{inputId}").Closest("div[hidden]") is not null;

    [Fact]
    public async Task Home_ShowsPrerequisitesAndDevices()
    {
        using var token = new StandInToken();
        await using var context = new AppTestContext();
        var state = await context.StartWithDevicesAsync(token.CreateDevice());
        await state.TokenDevices[0].IsInitializedAsync();

        // Index is qualified in full because the bare name is ambiguous here.
        var page = context.RenderPage<EnrollmentApp.Pages.Index>(state);

        // This machine is no Windows and has neither vendor library.
        Assert.Equal(4, page.FindAll(".requirements .mud-card").Count);
        Assert.Contains("Not met", page.Find(".requirements").TextContent);
        Assert.Contains("Stand-in token", page.Find(".devices").TextContent);
        Assert.Contains("Not initialized", page.Find(".devices").TextContent);
        Assert.Empty(context.MissingTexts);
    }

    [Fact]
    public async Task DeviceSelector_SearchesByNamePicksAndRefreshes()
    {
        using var token = new StandInToken();
        await using var context = new AppTestContext();
        // Both devices sit over the same slot and differ only in Name, so anything that tells them
        // apart must do so by name.
        var alpha = new AppPkcsTokenDevice(token.Slot, null, token.Slot, new PkcsDeviceOptions { KeyLabel = "k", DataObjectApplicationId = "a" }) { Name = "Alpha reader" };
        var beta = new AppPkcsTokenDevice(token.Slot, null, token.Slot, new PkcsDeviceOptions { KeyLabel = "k", DataObjectApplicationId = "a" }) { Name = "Beta reader" };
        var state = await context.StartWithDevicesAsync(alpha, beta);
        AppPkcsTokenDevice? picked = null;
        var refreshed = 0;
        // Counts StateChanged events so the refresh can be checked to fire exactly once.
        context.StateProvider.StateChanged += () => refreshed++;
        // MudAutocomplete shows its list in a popover, which needs a MudPopoverProvider rendered
        // in the same context.
        context.Render<MudPopoverProvider>();
        var selector = context.Render<DeviceSelector>(parameters => parameters
            .AddCascadingValue(state)
            .Add(p => p.SelectedDeviceChanged, device => picked = device));
        var autocomplete = selector.FindComponent<MudAutocomplete<AppPkcsTokenDevice>>().Instance;

        // The search ignores case, so "BETA" finds "Beta reader" alone, and an empty text returns
        // every device in its original order.
        Assert.Equal([beta], await autocomplete.SearchFunc("BETA", CancellationToken.None));
        Assert.Equal([alpha, beta], await autocomplete.SearchFunc("", CancellationToken.None));
        await selector.InvokeAsync(() => autocomplete.SelectOptionAsync(beta));
        // The test expects the adornment button to raise StateChanged once and to leave the picked
        // device as it was.
        await selector.InvokeAsync(() => autocomplete.OnAdornmentClick.InvokeAsync());

        Assert.Same(beta, picked);
        Assert.Equal(1, refreshed);
    }

    [Fact]
    public async Task InitToken_RefusesAPasswordThePolicyRejects()
    {
        using var token = new StandInToken();
        await using var context = new AppTestContext();
        var device = token.CreateDevice();
        var page = context.RenderPage<InitTokenPage>(await context.StartWithDevicesAsync(device));

        // Clicking next with no device and no label must keep the stepper on the label step.
        page.Find(".stepper-next").Click();
        Assert.False(IsHidden(page, "Label"));
        await AppTestContext.SelectDeviceAsync(page, device);
        page.Find("#Label").Change("My token");
        page.Find(".stepper-next").Click();
        // "short1A" has seven characters, one below the length the policy message asks for, so the
        // stepper must not move on.
        page.Find("#AdminPassword").Change("short1A");
        page.Find(".stepper-next").Click();

        Assert.Contains("At least 8 characters.", page.Markup);
        Assert.False(IsHidden(page, "AdminPassword"));
        // Back from the password step returns to the label step, so the step order holds in both
        // directions.
        page.Find(".stepper-back").Click();
        Assert.False(IsHidden(page, "Label"));
        // A fresh device over the same token reads its state from the token itself, so this shows
        // that nothing was written.
        Assert.False(await token.CreateDevice().IsInitializedAsync());
    }

    [Fact]
    public async Task InitToken_InitializesTheTokenInLinkModeWithoutTheSignaturePinStep()
    {
        using var token = new StandInToken();
        await using var context = new AppTestContext();
        // Its one slot serves as signature slot too, so the device keeps its policies apart.
        var device = new AppPkcsTokenDevice(token.Slot, token.Slot, token.Slot, new PkcsDeviceOptions { KeyLabel = "S8_Key", DataObjectApplicationId = "TELTENEX" }) { Name = "Stand-in token" };
        var page = context.RenderPage<InitTokenPage>(await context.StartWithDevicesAsync(device));

        await AppTestContext.SelectDeviceAsync(page, device);
        page.Find("#Label").Change("My token");
        page.Find(".stepper-next").Click();
        // Ten characters with upper, lower and digits, which the admin password policy accepts.
        page.Find("#AdminPassword").Change("Admin2024x");
        page.Find(".stepper-next").Click();
        page.Find("#TokenPassword").Change("471958");
        // The signature PIN step must not appear for this device.
        Assert.Empty(page.FindAll("#SignaturePin"));
        await page.Find(".stepper-finish").ClickAsync(new());

        // Initialization writes to the token, so the wait is long rather than the bUnit default.
        page.WaitForElement(".init-success", TimeSpan.FromSeconds(30));
        Assert.Contains("Go to Enrollment", page.Markup);
        Assert.True(await token.CreateDevice().IsInitializedAsync());
        // The new token PIN must open the token under the Token role.
        Assert.True(device.CheckPin(EnrollmentApp.Core.Pkcs.Settings.TokenPinRole.Token, "471958"));
        Assert.Empty(context.MissingTexts);
    }

    [Fact]
    public async Task Login_RefusesWrongCredentialsThenSignsIn()
    {
        await using var api = new StandInApi();
        await using var context = new AppTestContext(api);
        var page = context.RenderPage<LoginPage>(await context.StartWithDevicesAsync());
        var navigation = context.Services.GetRequiredService<NavigationManager>();

        page.Find("#Reference").Change("REF-1001");
        page.Find("#Password").Change("wrong");
        await page.Find(".login-submit").ClickAsync(new());
        // A wrong password must leave the user on the page with this message rather than
        // navigating.
        page.WaitForAssertion(() => Assert.Equal("Reference or password is wrong.", page.Find(".login-message").TextContent.Trim()));
        page.Find("#Password").Change("Secret-1001");
        await page.Find(".login-submit").ClickAsync(new());

        // A successful sign-in navigates to the enrollment page and leaves the service holding an
        // authenticated user.
        page.WaitForAssertion(() => Assert.EndsWith("/enrollCert", navigation.Uri));
        Assert.True(context.Services.GetRequiredService<ApiAuthenticationService>().CurrentUser.Identity!.IsAuthenticated);
    }

    [Fact]
    public async Task Enrollment_SendsAnonymousUsersToSignInAndPutsTheCertificateIntoTheToken()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();
        // The API is given the token's own serial, so the serial check during enrollment finds
        // this device.
        await using var api = new StandInApi(device.SerialNumber!);
        await using var context = new AppTestContext(api);
        var state = await context.StartWithDevicesAsync(device);
        var navigation = context.Services.GetRequiredService<NavigationManager>();

        context.RenderPage<EnrollCertificatePage>(state);
        // Rendering enrollment with no signed-in user redirects to its sign-in page before
        // anything else.
        Assert.EndsWith("/enrollCertLogin", navigation.Uri);

        // Signs in through the service directly, so the next render starts out authenticated.
        await context.Services.GetRequiredService<ApiAuthenticationService>().AuthenticateAsync("REF-1001", "Secret-1001");
        var page = context.RenderPage<EnrollCertificatePage>(state);
        Assert.Equal("Signed in as Erika Muster", page.Find(".signed-in-user").TextContent.Trim());
        await AppTestContext.SelectDeviceAsync(page, device);
        page.Find("#EnrollPin").Change(StandInToken.UserPin);
        await page.Find(".enroll-submit").ClickAsync(new());

        // Enrollment makes a key, a CSR and a certificate on the token and calls the server, hence
        // the long wait.
        page.WaitForElement(".enroll-success", TimeSpan.FromSeconds(60));
        Assert.Empty(page.FindAll(".enroll-submit"));
        Assert.Empty(context.MissingTexts);

        // The request is done: enrolling again is refused and the token keeps its one certificate.
        Assert.False((await context.Services.GetRequiredService<EnrollCertificatePageHandler>().EnrollAsync(device, StandInToken.UserPin)).Succeeded);
        Assert.Equal("Erika Muster", Assert.Single((await device.GetCertificatesAsync())!).CommonName);
    }
}
