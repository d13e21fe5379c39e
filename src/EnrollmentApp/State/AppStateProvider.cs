using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Pkcs;

namespace EnrollmentApp.State;

/// <summary>
/// Holds the app's state: the prerequisites, checked once, and the token devices.
/// </summary>
public class AppStateProvider(IServiceProvider services, IPkcsPrerequisiteValidator prerequisiteValidator, ILogger<AppStateProvider> logger)
{
    private Task? _initialization;

    public AppState State { get; } = new() { TokenDevices = [] };

    public PkcsPrerequisites? Prerequisites { get; private set; }

    /// <summary>
    /// Raised when the state changed, so the screens render it anew.
    /// </summary>
    public event Action? StateChanged;

    public Task InitializeAppAsync() => _initialization ??= InitializeCoreAsync();

    private async Task InitializeCoreAsync()
    {
        Prerequisites = prerequisiteValidator.Validate();
        logger.LogInformation("Prerequisites: {Prerequisites}", Prerequisites);
        await ReloadDevicesAsync();
    }

    public async Task ReloadDevicesAsync()
    {
        // The token service loads the vendor libraries, so it is resolved only when they are there.
        if (Prerequisites?.AllMet == true)
        {
            State.TokenDevices = await services.GetRequiredService<TokenService>().GetDevicesAsync();
        }

        StateChanged?.Invoke();
    }
}
