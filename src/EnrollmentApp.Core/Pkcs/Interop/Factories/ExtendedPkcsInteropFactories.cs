using EnrollmentApp.Core.OS;
using EnrollmentApp.Core.Pkcs.Interop.HighLevel.Factories;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EnrollmentApp.Core.Pkcs.Interop.Factories;

/// <summary>
/// Factories for the vendor token library: like <see cref="PkcsInteropFactories"/>, but its
/// libraries, slots and sessions carry the vendor extensions.
/// </summary>
public static class ExtendedPkcsInteropFactories
{
    public static Pkcs11InteropFactories Create()
    {
        var information = OSInformation.DetectOperatingSystem();

        return PkcsInteropFactories.Create(new AppPkcsLibraryFactory(information),
                                           new AppPkcsSlotFactory(new PkcsSlotFactory(information)),
                                           new AppPkcsSessionFactory(new PkcsSessionFactory(information)));
    }
}
