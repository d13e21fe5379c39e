using System.Globalization;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace EnrollmentApp.Localization;

/// <summary>
/// German texts for the MudBlazor strings the screens show; other languages keep MudBlazor's own.
/// </summary>
public class DictionaryMudLocalizer : MudLocalizer
{
    private static readonly Dictionary<string, string> German = new()
    {
        ["MudAlert_Close"] = "Schließen",
        ["MudDialog_Close"] = "Schließen",
        ["MudSnackbar_Close"] = "Schließen",
        ["MudInput_Clear"] = "Leeren",
        ["MudTablePager_FirstPage"] = "Erste Seite",
        ["MudTablePager_PreviousPage"] = "Vorherige Seite",
        ["MudTablePager_NextPage"] = "Nächste Seite",
        ["MudTablePager_LastPage"] = "Letzte Seite",
    };

    public override LocalizedString this[string key] =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" && German.TryGetValue(key, out var text)
            ? new LocalizedString(key, text)
            : new LocalizedString(key, key, resourceNotFound: true);
}
