namespace EnrollmentApp.Core.Pkcs.Settings
{
    /// <summary>
    /// The PIN policies of a device by role. LinkedPolicies is set when the device has no separate
    /// digital signature slot, so the token password policy already holds the signature PIN's rules.
    /// </summary>
    public record TokenPinRequirements
    {
        public required IDictionary<TokenPinRole, TokenPinPolicy> PinPolicies { get; init; }

        public bool LinkedPolicies { get; init; }
    }
}
