namespace EnrollmentApp.Core.Pkcs.Settings
{
    /// <summary>
    /// PIN rules held as plain data; this record checks none of them, such as MinLength ≤ MaxLength
    /// or MaxRepeated above 1. Each character rule is a TokenPinPolicyRuleState rather than a flag.
    /// For example, MinLength 6 with MaxLength 8 admits "abc123" and rejects "abc12" for length.
    /// </summary>
    public record TokenPinPolicy
    {
        /// <summary>
        /// Minimum PIN character length allowed
        /// </summary>
        public int MinLength { get; init; }

        /// <summary>
        /// Maximum PIN character length allowed
        /// </summary>
        public int MaxLength { get; init; }

        /// <summary>
        /// Defines if PINs should contain a numeric value
        /// </summary>
        public TokenPinPolicyRuleState Numeric { get; init; }

        /// <summary>
        /// Defines if PINs should contain a non-alphanumeric value
        /// </summary>
        public TokenPinPolicyRuleState NonAlphanumeric { get; init; }

        /// <summary>
        /// Defines if PINs should contain a special characters
        /// </summary>
        public TokenPinPolicyRuleState SpecialChars { get; init; }

        /// <summary>
        /// Defines if PINs should contain a lowercase character
        /// </summary>
        public TokenPinPolicyRuleState Lowercase { get; init; }

        /// <summary>
        /// Defines if PINs should contain an uppercase character
        /// </summary>
        public TokenPinPolicyRuleState Uppercase { get; init; }

        /// <summary>
        /// The maximum amount of character adjacency allowed based on US keyboard layout
        /// </summary>
        public int MaxAdjacent { get; init; }

        /// <summary>
        /// Maximum amount of sequence allowed from a set character dictionary
        /// </summary>
        public int MaxSequence { get; init; }

        /// <summary>
        /// The maximum amount of times a character repitition is allowed; Must be greater than 1
        /// </summary>
        public int MaxRepeated { get; init; }
    }
}
