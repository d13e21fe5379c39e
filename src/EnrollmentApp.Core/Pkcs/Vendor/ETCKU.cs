/*
 * Seven consecutive role values with the top bit set. ROLE_n equals 0x80000000 plus n minus one,
 * so ROLE_3 is 0x80000002.
 */
namespace EnrollmentApp.Core.Pkcs.Vendor
{
    public static class ETCKU
    {
        public const ulong ETCKU_ROLE_1 = 0x80000000;
        public const ulong ETCKU_ROLE_2 = 0x80000001;
        public const ulong ETCKU_ROLE_3 = 0x80000002;
        public const ulong ETCKU_ROLE_4 = 0x80000003;
        public const ulong ETCKU_ROLE_5 = 0x80000004;
        public const ulong ETCKU_ROLE_6 = 0x80000005;
        public const ulong ETCKU_ROLE_7 = 0x80000006;
    }
}
