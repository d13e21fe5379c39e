/*
 * Extends the Pkcs11Interop slot with a staged token initialization. ExtendedInitTokenInit returns
 * the context that the other two methods take, so it must run first.
 */
using Net.Pkcs11Interop.HighLevelAPI;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel
{
    public interface IAppPkcsSlot : ISlot
    {
        ExtendedInitializationContext ExtendedInitTokenInit(string soPin, string label, ulong retryCount);

        void ExtendedInitPin(
            ExtendedInitializationContext context,
            string pin,
            ulong retryCount);

        void ExtendedInitTokenFinal(ExtendedInitializationContext context);
    }
}
