/*
 * Pkcs11Interop's LowLevelAPI40 library that also exposes the loaded module's handle and a
 * TokenLibrary bound to it once the base constructor has loaded the module.
 */
namespace EnrollmentApp.Core.Pkcs.Interop.LowLevel.Implementation;

public class LowLevelPkcsLibrary40 : Net.Pkcs11Interop.LowLevelAPI40.Pkcs11Library, ILowLevelPkcsLibrary
{
    public IntPtr LibraryHandle => _libraryHandle;

    public TokenLibrary TokenLibrary { get; }

    public LowLevelPkcsLibrary40(string libraryPath, bool useGetFunctionList = true) : base(libraryPath, useGetFunctionList)
    {
        TokenLibrary = new TokenLibrary(_libraryHandle);
    }
}
