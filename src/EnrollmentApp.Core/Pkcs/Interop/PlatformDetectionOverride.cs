using EnrollmentApp.Core.OS;
using Net.Pkcs11Interop.Common;

namespace EnrollmentApp.Core.Pkcs.Interop;

public static class PlatformDetectionOverride
{
    /// <summary>
    /// Hands the detected platform and its native sizes to Pkcs11Interop, instead of its own
    /// detection.
    /// </summary>
    public static void OverridePlatform(OSInformation osInformation)
    {
        Platform.IsWindows = osInformation.OSPlatform == SupportedOS.Windows;
        Platform.IsMacOsX = osInformation.OSPlatform == SupportedOS.MacCatalyst;
        Platform.IsLinux = false;
        Platform.NativeULongSize = osInformation.NativeULongSize;
        Platform.StructPackingSize = osInformation.StructPackingSize;
    }
}
