/*
 * Pkcs11Interop's LowLevelAPI80 library that also exposes the loaded module's handle and a
 * TokenLibrary bound to it once the base constructor has loaded the module.
 */
namespace EnrollmentApp.Core.Pkcs.Interop.LowLevel.Implementation;

public class LowLevelPkcsLibrary80 : Net.Pkcs11Interop.LowLevelAPI80.Pkcs11Library, ILowLevelPkcsLibrary
{
    public IntPtr LibraryHandle => _libraryHandle;

    public TokenLibrary TokenLibrary { get; }

    public LowLevelPkcsLibrary80(string libraryPath, bool useGetFunctionList = true) : base(libraryPath, useGetFunctionList)
    {
        TokenLibrary = new TokenLibrary(_libraryHandle);
    }
}
