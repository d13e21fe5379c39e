/*
 * Subclass of the 81-layout Pkcs11Library that creates a LowLevelPkcsLibrary81, makes it the base
 * library, initializes it, and releases it if any of these steps throws.
 */
using EnrollmentApp.Core.Pkcs.Interop.LowLevel.Implementation;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI81;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel.Implementation;

public class HighLevelPkcsLibrary81 : Pkcs11Library, IHighLevelPkcsLibrary
{
    /// <summary>
    /// Same object as the base library field, typed so LibraryHandle can reach the native handle.
    /// </summary>
    protected ILowLevelPkcsLibrary LowLevelLibrary { get; }

    public IntPtr LibraryHandle => LowLevelLibrary.LibraryHandle;

    public HighLevelPkcsLibrary81(Pkcs11InteropFactories factories, string libraryPath, AppType appType) : base(factories, libraryPath)
    {
        try
        {
            var lowLevelLibrary = new LowLevelPkcsLibrary81(libraryPath);
            LowLevelLibrary = lowLevelLibrary;

            // Assigned ahead of base.Initialize so that initialization acts on this low-level
            // library.
            _pkcs11Library = lowLevelLibrary;

            base.Initialize(appType);
        }
        catch
        {
            // Cleanup covers a failure in either the low-level constructor or Initialize. The null
            // check handles the first case, and the bare throw keeps the original stack.
            _pkcs11Library?.Dispose();
            throw;
        }
    }

    public HighLevelPkcsLibrary81(Pkcs11InteropFactories factories, string libraryPath, AppType appType, InitType initType) : base(factories, libraryPath)
    {
        try
        {
            // Passes true only when initType is InitType.WithFunctionList.
            var lowLevelLibrary = new LowLevelPkcsLibrary81(libraryPath, initType == InitType.WithFunctionList);
            LowLevelLibrary = lowLevelLibrary;

            _pkcs11Library = lowLevelLibrary;

            base.Initialize(appType);
        }
        catch
        {
            _pkcs11Library?.Dispose();
            throw;
        }
    }
}
