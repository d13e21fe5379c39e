/*
 * Key pair algorithms and initialization failures; None is zero, PinIncorrect fixed at 160.
 */
namespace EnrollmentApp.Core.Pkcs;

public enum KeyPairType
{
    RSA,
    ECDSA
}

// https://developers.thalesgroup.com/hc/en-us/articles/360023287272-PKCS-11-PKCS11-C-Init-and-ET-Specific-Macros-Definitions
public enum InitializationFailure
{
    None,
    PinIncorrect = 160,
}
