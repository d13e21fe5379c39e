/*
 * Returns filesystem paths for two PKCS#11 library files, one per method.
 */
namespace EnrollmentApp.Core.Pkcs;

public interface IPkcsLibraryResolver
{
    string GetIDPrimeLibraryFilePath();
    string GetTokenLibraryFilePath();
}
