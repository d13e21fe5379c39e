using EnrollmentApp.Core.Pkcs.Objects.Abstractions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EnrollmentApp.Core.Pkcs.Extensions;

public static class SessionExtensions
{
    /// <summary>
    /// Logs out where a login is held, then closes and releases the session.
    /// </summary>
    public static void LogoutAndRelease(this ISession session)
    {
        try
        {
            session.Logout();
        }
        catch (Pkcs11Exception)
        {
            // Not logged in: nothing to log out of.
        }

        session.Dispose();
    }

    public static Task<IObjectHandle> CreateObjectAsync(this ISession session, ICryptokiObject cryptokiObject) =>
        cryptokiObject.CreateObjectAsync(session);
}
