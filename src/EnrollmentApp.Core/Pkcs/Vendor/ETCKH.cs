/*
 * Three vendor identifiers in the 0x8000_50xx range, digit-separated for readability.
 */
namespace EnrollmentApp.Core.Pkcs.Vendor;

public static class ETCKH
{
    public const uint TOKEN_OBJECT = 0x8000_5002;
    public const uint PIN_POLICY = 0x8000_5003;
    public const uint PIN_CONFIG = 0x8000_500A;
}
