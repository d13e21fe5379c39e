/*
 * Sets up the MAUI Blazor app before any page runs: it finds the OS, creates the app folders,
 * configures the global Serilog logger, and then registers every service and options object. The
 * location provider and localization manager are created up front so their state is ready before
 * registration. CreateMauiApp builds the container only after all registrations, including the
 * local helpers for authentication, localization and PKCS library resolution.
 */
using System.Runtime.ExceptionServices;
using CommunityToolkit.Maui;
using EnrollmentApp.Certificates;
using EnrollmentApp.Core.Authentication;
using EnrollmentApp.Core.Certificates;
using EnrollmentApp.Core.Certificates.Api;
using EnrollmentApp.Core.OS;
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
using Microsoft.Extensions.Localization;
using MudBlazor.Services;
using Serilog;
using Serilog.Events;

namespace EnrollmentApp;

public static class MauiProgram
{
    /// <summary>
    /// AddLocalization compares these against the two-letter ISO name of the current culture. Both
    /// are mutable static fields.
    /// </summary>
    public static IReadOnlyList<string> SupportedLanguages = ["de", "en"];
    public static string DefaultLanguage = "en";

    public static MauiApp CreateMauiApp()
    {
        var osInfo = OSInformation.DetectOperatingSystem();

        var locationProvider = new FileLocationProvider();
        // Runs before the logger is configured, so the log folder exists by the time the file sink
        // is added.
        locationProvider.EnsureApplicationFolders(osInfo);

        var logConfig = new LoggerConfiguration()
            .MinimumLevel.Information();

        // If LogFolder is blank, no sink is added, but the logger is still created at Information
        // level.
        if (!string.IsNullOrWhiteSpace(locationProvider.LogFolder))
        {
            // Rolls daily, and Serilog puts the date into the file name before the extension. Each
            // file is capped at 1024 × 1024 × 1024 = 1,073,741,824 bytes, and only the newest
            // seven files are kept.
            logConfig = logConfig.WriteTo.File(
                path: Path.Combine(locationProvider.LogFolder, "log-.txt"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 7,
                rollingInterval: RollingInterval.Day
            );
        }

        Log.Logger = logConfig.CreateLogger();

        var builder = MauiApp.CreateBuilder(true);

        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts => { fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular"); })
            .Logging.AddSerilog(Serilog.Log.Logger, dispose: false);

        builder.Services.AddMauiBlazorWebView();

        // Registers the existing instance, so every consumer shares the provider whose folders
        // were just ensured.
        builder.Services.AddSingleton(locationProvider);
        builder.Services.AddSingleton<AppStateProvider>();
        builder.Services.AddOptions();
        builder.Services.Configure<PkcsDeviceOptions>(options =>
        {
            // MAGIC CONSTANTS FROM HERE ON.
            options.KeyLabel = "S8_Key";
            options.DataObjectApplicationId = "TELTENEX";
        });
        builder.Services.Configure<AppOptions>(options =>
        {
            // MAGIC CONSTANTS FROM HERE ON.
            options.DefaultAdminPassword = new('0', 48);
            // Lengths from 8 to 32 are allowed, and digit, uppercase and lowercase characters are
            // each marked mandatory. TokenPinPolicyValidator is registered below.
            options.AdminPasswordPolicy = new TokenPinPolicy
            {
                MinLength = 8,
                MaxLength = 32,
                Numeric = TokenPinPolicyRuleState.Mandatory,
                Uppercase = TokenPinPolicyRuleState.Mandatory,
                Lowercase = TokenPinPolicyRuleState.Mandatory,
            };
            // This also is very hardcodedly hardcoded.
            options.DefaultDigitalSignaturePUK = "000000";
            options.InitializeInLinkedMode = true;
        });

        AddLocalization(builder.Services);

        // Local Certificate API
        builder.Services.Configure<LocalCertificateApiOptions>(options =>
        {
            // MAGIC CONSTANTS FROM HERE ON.
            options.UserAgent = "CertificateInstaller";
            options.BaseQscdUrl = "https://localcertificate.teltenex.example/api/csr";
            options.ApiKey = "YOUR_API_KEY";
        });
        // The HTTP client is shared for the app's lifetime, while the service that uses it lives
        // per scope.
        builder.Services.AddSingleton<LocalCertificateClient>();
        builder.Services.AddScoped<LocalCertificateService>();

        AddAuthentication(builder.Services);

        AddPlatformSpecifics(builder.Services);

        builder.Services.AddSingleton<TokenService>();

        builder.Services.AddScoped<EnrollCertificatePageHandler>();
        builder.Services.AddSingleton<TokenPinPolicyValidator>();

        // Transition durations are given in milliseconds.
        builder.Services.AddMudServices(config =>
        {
            config.SnackbarConfiguration.PositionClass = "mud-snackbar-location-bottom-left";
            config.SnackbarConfiguration.SnackbarVariant = MudBlazor.Variant.Filled;
            config.SnackbarConfiguration.HideTransitionDuration = 300;
            config.SnackbarConfiguration.ShowTransitionDuration = 500;
        });

        // Replaces MudBlazor's localizer with the dictionary-based one, and a new instance is made
        // on each resolve.
        builder.Services.AddTransient<MudBlazor.MudLocalizer, DictionaryMudLocalizer>();

        return builder.Build();
    }

    static void AddAuthentication(IServiceCollection services)
    {
        services.AddAuthorizationCore();
        // This scoped provider supplies the state that CascadingAuthenticationState in Main sends
        // down the component tree.
        services.AddScoped<Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider,
            ApiAuthenticationStateProvider>();
        services.AddScoped<AppUserManager>();

        services.AddSingleton<ApiAuthenticationService>();
    }

    /// <summary>
    /// CreateMauiApp calls this without a language, so forcedLanguage starts as null. For example,
    /// a current culture of fr-FR gives "fr", which is not supported, so the culture becomes "en".
    /// With de-AT, "de" is supported and the culture is left unchanged.
    /// </summary>
    static void AddLocalization(IServiceCollection services, string? forcedLanguage = null)
    {
        services.AddLocalization(options => { options.ResourcesPath = "Resources"; });

        var localizationManager = new LocalizationManager();

        // If no forced language, check if current is supported. If not, use default language
        if (forcedLanguage == null &&
            !SupportedLanguages.Contains(localizationManager.CurrentCulture.TwoLetterISOLanguageName))
        {
            forcedLanguage = DefaultLanguage;
        }

        if (forcedLanguage != null)
        {
            // Throws CultureNotFoundException if the name is unknown. The culture returned is
            // cached and read-only.
            var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(forcedLanguage);
            localizationManager.CurrentCulture = cultureInfo;
        }

        // The manager is registered only after its culture has been settled, so every consumer
        // sees the final choice.
        services.AddSingleton(localizationManager);

        services.AddSingleton<KeyUsageLocalizer<SharedLocale>>();
    }

    static void AddPlatformSpecifics(IServiceCollection services)
    {
        // Binds the PKCS interfaces to their concrete resolver and prerequisite validator as
        // app-wide singletons.
        services.AddSingleton<IPkcsLibraryResolver, PkcsLibraryResolver>();

        services.AddSingleton<IPkcsPrerequisiteValidator, PkcsPrerequisiteValidator>();
    }

    private static void OnFirstChanceException(object? sender, FirstChanceExceptionEventArgs e)
    {
    }
}
