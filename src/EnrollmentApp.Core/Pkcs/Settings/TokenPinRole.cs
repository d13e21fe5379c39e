/*
 * PIN roles numbered from one, so the zero value matches no role.
 */
namespace EnrollmentApp.Core.Pkcs.Settings
{
    public enum TokenPinRole
    {
        Token = 1,
        Admin = 2,
        DigitalSignaturePIN = 3,
        DigitalSignaturePUK = 4
    }
}
