using System.Globalization;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace EnrollmentApp.Localization;

/// <summary>
/// German text for the MudBlazor string the screens show (the snackbar's close); other languages keep MudBlazor's own.
/// </summary>
public class DictionaryMudLocalizer : MudLocalizer
{
    private static readonly Dictionary<string, string> German = new()
    {
        ["MudSnackbar_Close"] = "Schließen",
    };

    public override LocalizedString this[string key] =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" && German.TryGetValue(key, out var text)
            ? new LocalizedString(key, text)
            : new LocalizedString(key, key, resourceNotFound: true);
}
