/*
 * Applies one culture everywhere at once: the formatting and UI cultures of the current context
 * and thread, plus the defaults for new threads.
 */
using System.Globalization;

namespace EnrollmentApp.Localization;

public class LocalizationManager
{
    public CultureInfo CurrentCulture
    {
        get => CultureInfo.CurrentCulture;
        set
        {
            // Null is rejected before any assignment, so no culture setting is changed.
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            CultureInfo.CurrentCulture = value;
            CultureInfo.CurrentUICulture = value;
            CultureInfo.DefaultThreadCurrentCulture = value;
            CultureInfo.DefaultThreadCurrentUICulture = value;
            Thread.CurrentThread.CurrentCulture = value;
            Thread.CurrentThread.CurrentUICulture = value;
        }
    }
}
