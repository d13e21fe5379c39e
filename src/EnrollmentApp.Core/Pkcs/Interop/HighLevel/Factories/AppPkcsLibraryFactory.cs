/*
 * Loads a native PKCS#11 library as one of this application's own high-level library classes,
 * choosing the class from a stored platform layout. Both overloads apply the same selection and
 * differ only in passing an InitType on to the library constructor.
 */
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;
using EnrollmentApp.Core.OS;
using EnrollmentApp.Core.Pkcs.Interop.HighLevel.Implementation;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel.Factories;

public class AppPkcsLibraryFactory : IPkcs11LibraryFactory
{
    /// <summary>
    /// Captured at construction and read again on each load, so one instance always picks the same
    /// class.
    /// </summary>
    private readonly OSInformation _osInformation;

    public AppPkcsLibraryFactory(OSInformation osInformation)
    {
        _osInformation = osInformation;
    }

    /// <summary>
    /// A native unsigned long of 4 bytes picks the 4x classes, 8 bytes picks the 8x classes, and
    /// any other size throws InvalidOperationException. Within each pair only a StructPackingSize
    /// of exactly 1 picks x1; 0 or any other value picks x0. For example, size 4 with packing 1
    /// returns HighLevelPkcsLibrary41.
    /// </summary>
    public IPkcs11Library LoadPkcs11Library(Pkcs11InteropFactories factories, string libraryPath, AppType appType)
    {
        if (_osInformation.NativeULongSize == 4)
        {
            if (_osInformation.StructPackingSize == 1)
            {
                return new HighLevelPkcsLibrary41(factories, libraryPath, appType);
            }
            else
            {
                return new HighLevelPkcsLibrary40(factories, libraryPath, appType);
            }
        }
        else if (_osInformation.NativeULongSize == 8)
        {
            if (_osInformation.StructPackingSize == 1)
            {
                return new HighLevelPkcsLibrary81(factories, libraryPath, appType);
            }
            else
            {
                return new HighLevelPkcsLibrary80(factories, libraryPath, appType);
            }
        }
        else
        {
            throw new InvalidOperationException("Could not construct library");
        }
    }

    /// <summary>
    /// Same selection as above. Only InitType.WithFunctionList changes how the library constructor
    /// creates its low-level library.
    /// </summary>
    public IPkcs11Library LoadPkcs11Library(Pkcs11InteropFactories factories, string libraryPath, AppType appType, InitType initType)
    {
        if (_osInformation.NativeULongSize == 4)
        {
            if (_osInformation.StructPackingSize == 1)
            {
                return new HighLevelPkcsLibrary41(factories, libraryPath, appType, initType);
            }
            else
            {
                return new HighLevelPkcsLibrary40(factories, libraryPath, appType, initType);
            }
        }
        else if (_osInformation.NativeULongSize == 8)
        {
            if (_osInformation.StructPackingSize == 1)
            {
                return new HighLevelPkcsLibrary81(factories, libraryPath, appType, initType);
            }
            else
            {
                return new HighLevelPkcsLibrary80(factories, libraryPath, appType, initType);
            }
        }
        else
        {
            throw new InvalidOperationException("Could not construct library");
        }
    }
}
