/*
 * Shared application state that carries the list of PKCS token devices.
 */
using EnrollmentApp.Core.Pkcs;

namespace EnrollmentApp.State;

public class AppState
{
    public IList<AppPkcsTokenDevice> TokenDevices { get; set; } = default!;
}
