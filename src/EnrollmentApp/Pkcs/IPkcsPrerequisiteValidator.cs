namespace EnrollmentApp.Pkcs;

/// <summary>
/// What the app needs before it can reach any token.
/// </summary>
public record PkcsPrerequisites(bool OperatingSystemSupported, bool ArchitectureSupported, bool IDPrimeLibraryPresent, bool TokenLibraryPresent)
{
    public bool AllMet => OperatingSystemSupported && ArchitectureSupported && IDPrimeLibraryPresent && TokenLibraryPresent;
}

public interface IPkcsPrerequisiteValidator
{
    PkcsPrerequisites Validate();
}
