/*
 * Extends the Pkcs11Interop session with one role-link repair call, taking a user type plus
 * current and replacement admin PIN and PUK.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using EnrollmentApp.Core.Pkcs.Objects.Abstractions;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel
{
    public interface IAppPkcsSession : ISession
    {
        void RepairRoleLink(
            CKU userType,
            string adminPin,
            string newAdminPin,
            string puk,
            string newPuk);
    }
}
