using EnrollmentApp.Core.Pkcs;

namespace EnrollmentApp.Platforms.Windows.Pkcs;

/// <summary>
/// The vendors' PKCS#11 libraries, installed into the Windows system folder.
/// </summary>
public class PkcsLibraryResolver : IPkcsLibraryResolver
{
    private static string SystemFolder => Environment.GetFolderPath(Environment.SpecialFolder.System);

    public string GetIDPrimeLibraryFilePath() => Path.Combine(SystemFolder, "IDPrimePKCS11.dll");

    public string GetTokenLibraryFilePath() => Path.Combine(SystemFolder, "eTPKCS11.dll");
}
