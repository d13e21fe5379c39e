/*
 * Operating systems the app distinguishes, with None as the zero default.
 */
namespace EnrollmentApp.Core.OS
{
    public enum SupportedOS
    {
        None,
        Windows,
        MacCatalyst,
    }
}
