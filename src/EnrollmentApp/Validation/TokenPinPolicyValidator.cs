/*
 * Checks a candidate PIN against a token PIN policy and returns the first rule it breaks, or
 * Valid. Validate handles blank and length checks first. CheckCharacters then sorts each character
 * into uppercase, lowercase, numeric or special. It tests the policy's rule state for each class
 * in a fixed order.
 */
using EnrollmentApp.Core.Pkcs.Settings;

namespace EnrollmentApp.Validation;

public class TokenPinPolicyValidator
{
    /// <summary>
    /// A null, empty or whitespace-only PIN reports TooShort. A MaxLength or MinLength of zero or
    /// less disables that bound. For example, with min 4 and max 8, "12345678" passes the length
    /// checks and "123456789" returns TooLong.
    /// </summary>
    public PinPolicyValidationResult Validate(TokenPinPolicy policy, string pin)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            return PinPolicyValidationResult.TooShort;
        }

        if (policy.MaxLength > 0 && pin.Length > policy.MaxLength)
        {
            return PinPolicyValidationResult.TooLong;
        }
        if (policy.MinLength > 0 && pin.Length < policy.MinLength)
        {
            return PinPolicyValidationResult.TooShort;
        }

        return CheckCharacters(policy, pin);
    }

    private PinPolicyValidationResult CheckCharacters(TokenPinPolicy policy, string pin)
    {
        bool containsUppercase = false;
        bool containsLowercase = false;
        bool containsNumerics = false;
        bool containsSpecial = false;

        foreach (char c in pin)
        {
            // Any non-ASCII character counts as special. An ASCII character that is not upper,
            // lower or numeric, such as '!' or a space, also counts as special, while digits set
            // only the numeric flag.
            if (char.IsAscii(c))
            {
                if (char.IsUpper(c))
                {
                    containsUppercase = true;
                }
                else if (char.IsLower(c))
                {
                    containsLowercase = true;
                }
                else if (!char.IsNumber(c))
                {
                    containsSpecial = true;
                }

                if (char.IsNumber(c))
                {
                    containsNumerics = true;
                }
            }
            else
            {
                containsSpecial = true;
            }
        }

        // Checks run uppercase, lowercase, numeric, then special, with required tested before
        // forbidden in each class, so only the first failure is reported.
        if (IsMandatory(policy.Uppercase) && !containsUppercase)
        {
            return PinPolicyValidationResult.UpperRequired;
        }
        if (IsForbidden(policy.Uppercase) && containsUppercase)
        {
            return PinPolicyValidationResult.UpperForbidden;
        }

        if (IsMandatory(policy.Lowercase) && !containsLowercase)
        {
            return PinPolicyValidationResult.LowerRequired;
        }
        if (IsForbidden(policy.Lowercase) && containsLowercase)
        {
            return PinPolicyValidationResult.LowerForbidden;
        }

        if (IsMandatory(policy.Numeric) && !containsNumerics)
        {
            return PinPolicyValidationResult.NumericRequired;
        }
        if (IsForbidden(policy.Numeric) && containsNumerics)
        {
            return PinPolicyValidationResult.NumericForbidden;
        }

        if (IsMandatory(policy.SpecialChars) && !containsSpecial)
        {
            return PinPolicyValidationResult.SpecialRequired;
        }
        if (IsForbidden(policy.SpecialChars) && containsSpecial)
        {
            return PinPolicyValidationResult.SpecialForbidden;
        }

        return PinPolicyValidationResult.Valid;
    }

    private bool IsMandatory(TokenPinPolicyRuleState ruleState)
    {
        return ruleState == TokenPinPolicyRuleState.Mandatory;
    }

    private bool IsForbidden(TokenPinPolicyRuleState ruleState)
    {
        return ruleState == TokenPinPolicyRuleState.Forbidden;
    }
}
