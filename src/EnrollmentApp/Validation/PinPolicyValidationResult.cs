/*
 * Outcomes of checking a PIN against its policy: valid, or the rule it breaks.
 */
namespace EnrollmentApp.Validation;

public enum PinPolicyValidationResult
{
    Valid,
    TooShort,
    TooLong,
    UpperRequired,
    UpperForbidden,
    LowerRequired,
    LowerForbidden,
    NumericRequired,
    NumericForbidden,
    SpecialRequired,
    SpecialForbidden,
}
