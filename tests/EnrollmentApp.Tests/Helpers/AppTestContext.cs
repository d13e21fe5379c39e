/*
 * Builds a bUnit context that wires the app's services into one container, so tests can resolve
 * handlers directly or render pages. The constructor switches the thread's culture, and
 * DisposeAsyncCore switches it back. Tests therefore see localized markup, and later tests are
 * left unaffected. Every localizer passes through RecordingLocalizerFactory, which adds each
 * missing resource name to MissingTexts. StartWithDevicesAsync prepares the AppState. RenderPage
 * then needs that state, and it must run before Dialogs or SelectDeviceAsync are used.
 */
using System.Globalization;
using Bunit;
using EnrollmentApp.Certificates;
using EnrollmentApp.Core.Authentication;
using EnrollmentApp.Core.Certificates;
using EnrollmentApp.Core.Certificates.Api;
using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Core.Pkcs.Settings;
using EnrollmentApp.Handlers;
using EnrollmentApp.Localization;
using EnrollmentApp.Localization.Shared;
using EnrollmentApp.Options;
using EnrollmentApp.Pkcs;
using EnrollmentApp.Platforms.Windows.Pkcs;
using EnrollmentApp.State;
using EnrollmentApp.Validation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using MudBlazor;
using MudBlazor.Services;

namespace EnrollmentApp.Tests.Helpers;

/// <summary>
/// A bUnit context with the app's services registered as MauiProgram registers them (the token
/// service aside: it needs the vendor libraries, which this machine lacks), the API options pointing
/// at the stand-in server, and a localizer factory that records every text it lacks.
/// </summary>
public sealed class AppTestContext : BunitContext
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the culture in force
    /// before the constructor changes it.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentUICulture;

    /// <summary>
    /// Filled by RecordingLocalizer. A name appears once for each lookup that missed, so repeated
    /// lookups add duplicates.
    /// </summary>
    public List<string> MissingTexts { get; } = [];

    public AppTestContext(StandInApi? api = null, string culture = "en")
    {
        // Sets both cultures, so resource localizers and number or date formatting agree. Passing
        // "de" selects the .de.resx texts.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
        // In Loose mode, JavaScript calls the test sets up no handler for return default values
        // instead of failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;

        Services.AddLogging();
        Services.AddSingleton(new FileLocationProvider());
        Services.AddSingleton<AppStateProvider>();
        Services.Configure<AppOptions>(options =>
        {
            options.DefaultAdminPassword = new('0', 48);
            options.AdminPasswordPolicy = new TokenPinPolicy
            {
                MinLength = 8,
                MaxLength = 32,
                Numeric = TokenPinPolicyRuleState.Mandatory,
                Uppercase = TokenPinPolicyRuleState.Mandatory,
                Lowercase = TokenPinPolicyRuleState.Mandatory,
            };
            options.DefaultDigitalSignaturePUK = "000000";
            options.InitializeInLinkedMode = true;
        });
        Services.AddLocalization(options => options.ResourcesPath = "Resources");
        // Registered after AddLocalization, so resolving IStringLocalizerFactory returns this
        // wrapper. The wrapper still delegates to the resource-manager factory that
        // AddLocalization would have provided.
        Services.AddSingleton<IStringLocalizerFactory>(provider => new RecordingLocalizerFactory(
            ActivatorUtilities.CreateInstance<ResourceManagerStringLocalizerFactory>(provider), MissingTexts));
        Services.AddSingleton(new LocalizationManager());
        Services.AddSingleton<KeyUsageLocalizer<SharedLocale>>();
        Services.Configure<LocalCertificateApiOptions>(options =>
        {
            options.UserAgent = "CertificateInstaller";
            // With no StandInApi given, the client points at a fixed loopback address instead of a
            // running server.
            options.BaseQscdUrl = api?.BaseUrl ?? "http://127.0.0.1:9";
            options.ApiKey = "YOUR_API_KEY";
        });
        Services.AddSingleton<LocalCertificateClient>();
        Services.AddScoped<LocalCertificateService>();
        Services.AddAuthorizationCore();
        Services.AddScoped<AuthenticationStateProvider, ApiAuthenticationStateProvider>();
        Services.AddScoped<AppUserManager>();
        Services.AddSingleton<ApiAuthenticationService>();
        Services.AddSingleton<IPkcsLibraryResolver, PkcsLibraryResolver>();
        Services.AddSingleton<IPkcsPrerequisiteValidator, PkcsPrerequisiteValidator>();
        Services.AddScoped<EnrollCertificatePageHandler>();
        Services.AddSingleton<TokenPinPolicyValidator>();
        Services.AddMudServices();
        Services.AddTransient<MudLocalizer, DictionaryMudLocalizer>();
    }

    public AppStateProvider StateProvider => Services.GetRequiredService<AppStateProvider>();

    /// <summary>
    /// Starts the app's state as the layout does and puts the given devices into it.
    /// </summary>
    public async Task<AppState> StartWithDevicesAsync(params AppPkcsTokenDevice[] devices)
    {
        // The devices are assigned after initialization, so the returned state holds exactly the
        // devices passed in.
        await StateProvider.InitializeAppAsync();
        StateProvider.State.TokenDevices = devices;
        return StateProvider.State;
    }

    /// <summary>
    /// Renders a page with the providers MainLayout gives it and the app state cascaded.
    /// </summary>
    public IRenderedComponent<TPage> RenderPage<TPage>(AppState state) where TPage : IComponent
    {
        // The popover, dialog and snackbar providers are rendered before the page, so anything the
        // page opens has a host in the same context.
        Render<MudPopoverProvider>();
        Dialogs = Render<MudDialogProvider>();
        Render<MudSnackbarProvider>();
        return Render<TPage>(parameters => parameters.AddCascadingValue(state));
    }

    /// <summary>
    /// Stays null until RenderPage has run.
    /// </summary>
    public IRenderedComponent<MudDialogProvider> Dialogs { get; private set; } = null!;

    public static async Task SelectDeviceAsync<TPage>(IRenderedComponent<TPage> page, AppPkcsTokenDevice device) where TPage : ComponentBase
    {
        // bUnit's FindComponent throws if the page renders no device autocomplete. It returns the
        // first one it finds.
        var selector = page.FindComponent<MudAutocomplete<AppPkcsTokenDevice>>();
        // Runs through the renderer's dispatcher, so the selection and the re-render it triggers
        // happen on the component's synchronization context.
        await page.InvokeAsync(() => selector.Instance.SelectOptionAsync(device));
    }

    protected override ValueTask DisposeAsyncCore()
    {
        // Undoes the constructor's culture change before base disposal.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = _culture;
        return base.DisposeAsyncCore();
    }

    /// <summary>
    /// Both Create overloads wrap the inner localizer, so recording also covers localizers created
    /// by base name.
    /// </summary>
    private sealed class RecordingLocalizerFactory(IStringLocalizerFactory inner, List<string> missing) : IStringLocalizerFactory
    {
        public IStringLocalizer Create(Type resourceSource) => new RecordingLocalizer(inner.Create(resourceSource), missing);
        public IStringLocalizer Create(string baseName, string location) => new RecordingLocalizer(inner.Create(baseName, location), missing);
    }

    private sealed class RecordingLocalizer(IStringLocalizer inner, List<string> missing) : IStringLocalizer
    {
        public LocalizedString this[string name] => Record(inner[name]);
        public LocalizedString this[string name, params object[] arguments] => Record(inner[name, arguments]);
        /// <summary>
        /// Enumerating all strings is passed straight through and is never recorded.
        /// </summary>
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => inner.GetAllStrings(includeParentCultures);

        private LocalizedString Record(LocalizedString text)
        {
            // ResourceNotFound is set when the inner localizer had no entry and fell back to the
            // name itself.
            if (text.ResourceNotFound)
                missing.Add(text.Name);
            return text;
        }
    }
}
