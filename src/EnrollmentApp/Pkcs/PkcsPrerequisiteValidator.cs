/*
 * Checks, without throwing for an unknown platform, whether the operating system and architecture
 * are supported and whether both native library files exist at the paths the resolver returns.
 */
using EnrollmentApp.Core.OS;
using EnrollmentApp.Core.Pkcs;

namespace EnrollmentApp.Pkcs;

public class PkcsPrerequisiteValidator(IPkcsLibraryResolver libraryResolver) : IPkcsPrerequisiteValidator
{
    public PkcsPrerequisites Validate()
    {
        OSInformation? osInformation;
        try
        {
            osInformation = OSInformation.DetectOperatingSystem();
        }
        catch (InvalidOperationException)
        {
            // A platform that OSInformation does not know.
            osInformation = null;
        }

        // On an unknown platform, OS and architecture both report as unsupported, while the two
        // file checks still run.
        return new PkcsPrerequisites(
            osInformation?.IsSupported ?? false,
            osInformation?.IsArchitectureSupported ?? false,
            File.Exists(libraryResolver.GetIDPrimeLibraryFilePath()),
            File.Exists(libraryResolver.GetTokenLibraryFilePath()));
    }
}
