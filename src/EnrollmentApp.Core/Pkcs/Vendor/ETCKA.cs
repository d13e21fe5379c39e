/*
 * Vendor-defined PKCS#11 attribute type identifiers. Each value has the top bit 0x80000000 set,
 * which PKCS#11 reserves for vendor-defined attributes, so none can clash with a standard
 * attribute type. Values are not contiguous, so no constant can be derived from another by adding
 * an offset.
 */
namespace EnrollmentApp.Core.Pkcs.Vendor
{
    public static class ETCKA
    {
        /// <summary>
        /// Retry attributes pair with their maxima two apart. USER is at 0x80001110 and USER_MAX at
        /// 0x80001112, while SO is at 0x80001111 and SO_MAX at 0x80001113.
        /// </summary>
        public const uint ETCKA_RETRY_USER = 0x80001110;
        public const uint ETCKA_RETRY_SO = 0x80001111;
        public const uint ETCKA_RETRY_USER_MAX = 0x80001112;
        public const uint ETCKA_RETRY_SO_MAX = 0x80001113;
        public const uint ETCKA_CC = 0x80001140;
        public const uint ETCKA_PUK = 0x80001144;
        public const uint ETCKA_IMPORT_PIN = 0x80001145;
        public const uint ETCKA_RETRY_IMPORT_PIN_MAX = 0x80001153;
        public const uint ETCKA_RETRY_PUK_MAX = 0x80001155;
        public const uint ETCKA_IDP_CC_LINK = 0x80001161;
        public const uint ETCKA_IDP_CURRENT_PUK = 0x80001162;

        // Token Pin Policy CKA IDs
        public const uint ETCKA_PIN_ROLE_ID = 0x80001219;
        /// <summary>
        /// Policy attributes start at 0x80001201. The role ID declared above is 0x80001219, beyond
        /// MAX_ADJACENT at 0x80001217, so declaration order here is not numeric order.
        /// </summary>
        public const uint ETCKA_PIN_POLICY_TYPE = 0x80001201;
        public const uint ETCKA_PIN_MIN_LEN = 0x80001202;
        public const uint ETCKA_PIN_MIX_CHARS = 0x80001203;
        public const uint ETCKA_PIN_MAX_AGE = 0x80001204;
        public const uint ETCKA_PIN_MIN_AGE = 0x80001205;
        public const uint ETCKA_PIN_WARN_PERIOD = 0x80001206;
        public const uint ETCKA_PIN_HISTORY_SIZE = 0x80001207;
        public const uint ETCKA_PIN_PROXY = 0x80001208;
        public const uint ETCKA_PIN_MAX_REPEATED = 0x80001209;
        /// <summary>
        /// The hex digits continue from 0x8000120A to 0x8000120F. After MAX_LEN, the next constant
        /// is ALPHA at 0x80001213.
        /// </summary>
        public const uint ETCKA_PIN_NUMBERS = 0x8000120A;
        public const uint ETCKA_PIN_UPPER_CASE = 0x8000120B;
        public const uint ETCKA_PIN_LOWER_CASE = 0x8000120C;
        public const uint ETCKA_PIN_SPECIAL = 0x8000120D;
        public const uint ETCKA_PIN_MIX_LEVEL = 0x8000120E;
        public const uint ETCKA_PIN_MAX_LEN = 0x8000120F;
        public const uint ETCKA_PIN_ALPHA = 0x80001213;
        public const uint ETCKA_PIN_NON_ALPHA = 0x80001214;
        public const uint ETCKA_PIN_ONE_CHR_APPEAR = 0x80001215;
        public const uint ETCKA_PIN_MAX_SEQUENCE = 0x80001216;
        public const uint ETCKA_PIN_MAX_ADJACENT = 0x80001217;
        /// <summary>
        /// SSO at 0x8000122A is declared before the RETRY trio, which runs contiguously from
        /// 0x80001225 to 0x80001227.
        /// </summary>
        public const uint ETCKA_PIN_SSO = 0x8000122A;
        public const uint ETCKA_PIN_RETRY = 0x80001225;
        public const uint ETCKA_PIN_RETRY_MAX = 0x80001226;
        public const uint ETCKA_PIN_RETRY_MAX_LIMIT = 0x80001227;
    }
}
