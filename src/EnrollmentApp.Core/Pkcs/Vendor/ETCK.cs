/*
 * PIN link status bits. Every value except NOT_PRESENT is a distinct single bit, so statuses
 * combine with OR. For example, 0x11 means PRESENT_OK plus STATE_LINKED, and zero means no bit is
 * set.
 */
namespace EnrollmentApp.Core.Pkcs.Vendor
{
    public static class ETCK
    {
        public const uint ETCK_PIN_LINK_NOT_PRESENT = 0x00000000;
        public const uint ETCK_PIN_LINK_PRESENT_OK = 0x00000001;
        public const uint ETCK_PIN_LINK_ADMIN_BROKEN = 0x00000002;
        public const uint ETCK_PIN_LINK_USER_BROKEN = 0x00000004;
        public const uint ETCK_PIN_LINK_STATE_LINKED = 0x00000010;
        public const uint ETCK_PIN_LINK_STATE_REMOVING = 0x00000020;
        public const uint ETCK_PIN_LINK_USER_MISSING = 0x00000040;
    }
}
