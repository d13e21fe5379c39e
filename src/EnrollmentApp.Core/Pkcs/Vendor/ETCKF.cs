/*
 * PIN policy flag masks, each a distinct single bit from 0x1 up to 0x04000000, so many fit in one
 * integer and are tested with bitwise AND. PasswordProblem reuses four of these masks as its enum
 * values.
 */
namespace EnrollmentApp.Core.Pkcs.Vendor
{
    internal static class ETCKF
    {
        /// <summary>
        /// Worked example: a flags value of 0x00002041 has MIN_LEN (0x1), MUST_BE_CHANGED (0x40)
        /// and ENFORCE_NUMBERS (0x2000) set.
        /// </summary>
        public const uint ETCKF_PIN_MIN_LEN = 0x00000001;
        public const uint ETCKF_PIN_MIX_CHARS = 0x00000002;
        public const uint ETCKF_PIN_MAX_AGE = 0x00000004;
        public const uint ETCKF_PIN_MIN_AGE = 0x00000008;
        public const uint ETCKF_PIN_WARN_PERIOD = 0x00000010;
        public const uint ETCKF_PIN_HISTORY = 0x00000020;
        public const uint ETCKF_PIN_MUST_BE_CHANGED = 0x00000040;
        /// <summary>
        /// No constant uses bit 0x80, so the masks jump from 0x40 to 0x100 here.
        /// </summary>
        public const uint ETCKF_PIN_MAX_REPEATED = 0x00000100;
        public const uint ETCKF_PIN_FORBIDDEN_NUMBERS = 0x00000200;
        public const uint ETCKF_PIN_FORBIDDEN_UPPER_CASE = 0x00000400;
        public const uint ETCKF_PIN_FORBIDDEN_LOWER_CASE = 0x00000800;
        public const uint ETCKF_PIN_FORBIDDEN_SPECIAL = 0x00001000;
        /// <summary>
        /// Each ENFORCE bit for numbers, upper case, lower case and special characters is its
        /// FORBIDDEN counterpart shifted left four bits, as with 0x200 and 0x2000. The
        /// non-alphanumeric and non-ASCII pairs are instead shifted two bits, as with 0x40000 and
        /// 0x100000.
        /// </summary>
        public const uint ETCKF_PIN_ENFORCE_NUMBERS = 0x00002000;
        public const uint ETCKF_PIN_ENFORCE_UPPER_CASE = 0x00004000;
        public const uint ETCKF_PIN_ENFORCE_LOWER_CASE = 0x00008000;
        public const uint ETCKF_PIN_ENFORCE_SPECIAL = 0x00010000;
        public const uint ETCKF_PIN_MAX_LEN = 0x00020000;
        public const uint ETCKF_PIN_FORBIDDEN_NON_ALPHANUMERIC = 0x00040000;
        public const uint ETCKF_PIN_FORBIDDEN_NONASCII = 0x00080000;
        public const uint ETCKF_PIN_ENFORCE_NON_ALPHANUMERIC = 0x00100000;
        public const uint ETCKF_PIN_ENFORCE_NONASCII = 0x00200000;
        public const uint ETCKF_PIN_ENFORCE_ALPHABETIC = 0x00400000;
        public const uint ETCKF_PIN_MAX_SEQUENCE = 0x00800000;
        public const uint ETCKF_PIN_MAX_ADJACENT = 0x01000000;
        public const uint ETCKF_PIN_COMPLEXITY_1 = 0x02000000;
        public const uint ETCKF_PIN_COMPLEXITY_2 = 0x04000000;
    }
}
