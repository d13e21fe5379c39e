/*
 * Main layout base that injects the shared state provider and a localizer, builds a MudBlazor
 * theme, and asks the provider to initialize app state when the layout first initializes.
 */
using EnrollmentApp.State;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using EnrollmentApp.Localization.Shared;
using MudBlazor;

namespace EnrollmentApp.Shared;

public class MainLayoutBase : LayoutComponentBase
{
    [Inject] protected AppStateProvider StateProvider { get; init; } = default!;
    [Inject] protected IStringLocalizer<SharedLocale> Localizer { get; init; } = default!;
    protected MudTheme MainTheme { get; }

    protected AppState State => StateProvider.State;

    public MainLayoutBase()
    {
        // Light and dark palettes set the same primary color, so switching mode keeps the accent
        // unchanged.
        MainTheme = new()
        {
            PaletteLight = new PaletteLight()
            {
                Primary = "#1e6568",
            },
            PaletteDark = new PaletteDark()
            {
                Primary = "#1e6568",
            }
        };
    }

    protected override async Task OnInitializedAsync()
    {
        await StateProvider.InitializeAppAsync();
    }
}
