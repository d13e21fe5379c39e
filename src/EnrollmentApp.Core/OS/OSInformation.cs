using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EnrollmentApp.Core.OS;

/// <summary>
/// Contains additional information detected at runtime
/// </summary>
public record OSInformation
{
    /// <summary>
    /// Gets whether the current platform is supported
    /// </summary>
    public bool IsSupported { get; init; }

    /// <summary>
    /// Gets the common name of the current operating system
    /// </summary>
    public SupportedOS OSPlatform { get; init; }

    /// <summary>
    /// Gets the CPU architecture of the current platform
    /// </summary>
    public Architecture Architecture { get; init; }

    /// <summary>
    /// Gets whether the architecture is supported by the application
    /// </summary>
    public bool IsArchitectureSupported { get; init; }

    /// <summary>
    /// Gets a friendly name for the currently running OS
    /// </summary>
    public required string FriendlyName { get; init; }

    /// <summary>
    /// Gets the native size of the ulong primitive type.
    /// </summary>
    /// <remarks>
    /// On Windows, the ulong primitive is 4 bytes,
    /// while on other platforms, the sizeof(CK_ULONG) is equal to the host architecture's native word size.
    /// </remarks>
    public int NativeULongSize { get; init; }

    /// <summary>
    /// Gets the struct member alignment of the operating system.
    /// </summary>
    /// <remarks>
    /// On Windows, struct alignment is equal to 1 byte. On other platforms, it is 0, which signifies the native alignment boundary.
    /// </remarks>
    public int StructPackingSize { get; init; }

    /// <summary>
    /// Entries need not be in any order; DetectOperatingSystem keeps the highest version that the
    /// running system reaches.
    /// </summary>
    internal static Dictionary<Version, string> WindowsVersionMap { get; }
        = new()
        {
            [new Version(10, 0, 22000)] = "Windows 11",
            [new Version(10, 0)] = "Windows 10",
            [new Version(6, 3)] = "Windows 8.1",
            [new Version(6, 2)] = "Windows 8",
        };

    /// <summary>
    /// Detects the current operating system at runtime.
    /// </summary>
    /// <returns>An instance of <see cref="OSInformation"/> which contains runtime-detected information about the current operating system</returns>
    public static OSInformation DetectOperatingSystem()
    {
        bool isSupported = false;
        SupportedOS platform = SupportedOS.None;
        // Stays empty, with IsSupported false, on Windows older than 8 and on platforms other than
        // Windows and Mac Catalyst.
        string friendlyName = string.Empty;
        Architecture architecture = RuntimeInformation.ProcessArchitecture;
        // Other architectures are still reported but are flagged as unsupported.
        bool isArchitectureSupported = architecture is Architecture.X64 or Architecture.Arm64;

        // Mac Catalyst is the only platform recognised besides Windows; any other platform keeps
        // SupportedOS.None.
        if (OperatingSystem.IsWindows())
        {
            platform = SupportedOS.Windows;

            // Walk through the dictionary to get the highest Windows version which is supported on the current one
            Version? requestedVersion = null;
            foreach ((Version version, string friendlyOsName) in WindowsVersionMap)
            {
                // Once a match is found, lower entries are skipped, so dictionary order does not
                // matter. On build 10.0.22631 both 10.0.22000 and 10.0 match, and "Windows 11"
                // wins whichever comes first.
                if (requestedVersion is not null && version < requestedVersion)
                {
                    continue;
                }

                if (OperatingSystem.IsWindowsVersionAtLeast(version.Major, version.Minor, version.Build, version.Revision))
                {
                    // This will be either Windows 11 or the friendly name of the highest version
                    requestedVersion = version;
                    friendlyName = friendlyOsName;
                    isSupported = true;
                }
            }
        }
        else if (OperatingSystem.IsMacCatalyst())
        {
            platform = SupportedOS.MacCatalyst;
            friendlyName = "macOS";
            isSupported = true;
        }

        // With SupportedOS.None both size helpers throw InvalidOperationException, so an
        // unrecognised platform ends in an exception rather than an instance with IsSupported
        // false.
        return new OSInformation()
        {
            IsSupported = isSupported,
            OSPlatform = platform,
            FriendlyName = friendlyName,
            Architecture = architecture,
            IsArchitectureSupported = isArchitectureSupported,
            NativeULongSize = GetNativeULongSize(platform),
            StructPackingSize = GetStructPackingSize(platform),
        };
    }

    /// <summary>
    /// Gets bits of <b>unsigned long</b> primitive type defined in the C header files.
    /// </summary>
    /// <param name="os">Operating system.</param>
    /// <returns>Size of <b>unsigned long</b> primitive type.</returns>
    /// <exception cref="System.InvalidOperationException" />
    public static int GetNativeULongSize(SupportedOS os)
    {
        // Windows keeps unsigned long at 32 bits even in 64-bit processes. On Mac Catalyst it
        // matches the pointer size, which is 8 bytes in a 64-bit process.
        return os switch
        {
            // https://en.cppreference.com/w/cpp/language/types
            SupportedOS.Windows => 4,
            SupportedOS.MacCatalyst => System.IntPtr.Size,
            _ => throw new System.InvalidOperationException("Invalid platform"),
        };
    }

    /// <summary>
    /// Returns the pack value used for interop structs and throws InvalidOperationException for any
    /// platform but Windows and Mac Catalyst.
    /// </summary>
    public static int GetStructPackingSize(SupportedOS os)
    {
        return os switch
        {
            SupportedOS.Windows => 1,
            SupportedOS.MacCatalyst => 0x0,
            _ => throw new System.InvalidOperationException("Invalid platform"),
        };
    }
}
