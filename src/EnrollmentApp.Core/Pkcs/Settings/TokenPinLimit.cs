namespace EnrollmentApp.Core.Pkcs.Settings
{
    /// <summary>
    /// Retry limits for one PIN role. The intended order is AvailableRetries ≤ MaxRetries ≤
    /// MaxRetriesLimit, but this record does not enforce it.
    /// </summary>
    public record TokenPinLimit
    {
        /// <summary>
        /// User or Admin based limit rule
        /// </summary>
        public TokenPinRole Role { get; init; }

        /// <summary>
        /// Availible retries remaining until the Role lockout
        /// </summary>
        public int AvailableRetries { get; init; }

        /// <summary>
        /// The maximum amount of retries allowed. The available retry left cannot exceed this value
        /// </summary>
        public int MaxRetries { get; init; }

        /// <summary>
        /// Largest number that <see cref="MaxRetries"/> can be set to.
        /// </summary>
        public int MaxRetriesLimit { get; init; }
    }
}
