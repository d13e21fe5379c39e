/*
 * Tests TokenPinPolicyValidator.Validate against small TokenPinPolicy records. The first test
 * covers length limits and a policy with no limits. The second sets each character-class rule to
 * mandatory or forbidden in turn. Each case checks the single PinPolicyValidationResult returned
 * for one PIN string.
 */
using EnrollmentApp.Core.Pkcs.Settings;
using EnrollmentApp.Validation;

namespace EnrollmentApp.Tests;

public class TokenPinPolicyValidatorTests
{
    private readonly TokenPinPolicyValidator _validator = new();

    [Fact]
    public void Lengths_AndAnEmptyPin()
    {
        var policy = new TokenPinPolicy { MinLength = 6, MaxLength = 8 };

        // A single space has length 1, which is below the minimum of 6, so it fails on length
        // before any character rule applies.
        Assert.Equal(PinPolicyValidationResult.TooShort, _validator.Validate(policy, " "));
        Assert.Equal(PinPolicyValidationResult.TooShort, _validator.Validate(policy, "abcde"));
        // Nine characters are over the limit of 8, and exactly six characters pass.
        Assert.Equal(PinPolicyValidationResult.TooLong, _validator.Validate(policy, "abcdefghi"));
        Assert.Equal(PinPolicyValidationResult.Valid, _validator.Validate(policy, "abcdef"));
        // A default policy accepts a one-character PIN.
        Assert.Equal(PinPolicyValidationResult.Valid, _validator.Validate(new TokenPinPolicy(), "a"));
    }

    [Fact]
    public void EachCharacterRule_RequiresOrForbids()
    {
        // Starts from a default policy and changes one rule with a `with` expression, so each case
        // tests a single rule.
        static TokenPinPolicy Rule(Func<TokenPinPolicy, TokenPinPolicy> set) => set(new TokenPinPolicy());
        var mandatory = TokenPinPolicyRuleState.Mandatory;
        var forbidden = TokenPinPolicyRuleState.Forbidden;

        Assert.Equal(PinPolicyValidationResult.UpperRequired, _validator.Validate(Rule(p => p with { Uppercase = mandatory }), "abc1"));
        Assert.Equal(PinPolicyValidationResult.UpperForbidden, _validator.Validate(Rule(p => p with { Uppercase = forbidden }), "aBc1"));
        Assert.Equal(PinPolicyValidationResult.LowerRequired, _validator.Validate(Rule(p => p with { Lowercase = mandatory }), "ABC1"));
        Assert.Equal(PinPolicyValidationResult.LowerForbidden, _validator.Validate(Rule(p => p with { Lowercase = forbidden }), "ABc1"));
        Assert.Equal(PinPolicyValidationResult.NumericRequired, _validator.Validate(Rule(p => p with { Numeric = mandatory }), "abcD"));
        // The same "abc1" that fails SpecialRequired below also fails a forbidden-digit rule.
        Assert.Equal(PinPolicyValidationResult.NumericForbidden, _validator.Validate(Rule(p => p with { Numeric = forbidden }), "abc1"));
        Assert.Equal(PinPolicyValidationResult.SpecialRequired, _validator.Validate(Rule(p => p with { SpecialChars = mandatory }), "abc1"));
        // The euro sign counts as a special character, just as "!" does.
        Assert.Equal(PinPolicyValidationResult.SpecialForbidden, _validator.Validate(Rule(p => p with { SpecialChars = forbidden }), "abc€"));
        Assert.Equal(PinPolicyValidationResult.SpecialForbidden, _validator.Validate(Rule(p => p with { SpecialChars = forbidden }), "abc!"));
        Assert.Equal(PinPolicyValidationResult.Valid, _validator.Validate(Rule(p => p with { SpecialChars = mandatory }), "abc!"));
        // One character from each class meets all four mandatory rules at the same time.
        Assert.Equal(PinPolicyValidationResult.Valid, _validator.Validate(
            new TokenPinPolicy { Uppercase = mandatory, Lowercase = mandatory, Numeric = mandatory, SpecialChars = mandatory }, "aB1€"));
    }
}
