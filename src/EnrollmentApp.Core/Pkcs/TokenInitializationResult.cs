/*
 * Carries the outcome of initializing a token: success, a general failure, or a specific password
 * or initialization problem. Each instance sets only one flag or reason and leaves the others at
 * their default values.
 */
using EnrollmentApp.Core.Pkcs.Vendor;

namespace EnrollmentApp.Core.Pkcs
{
    public record TokenInitializationResult
    {
        /// <summary>
        /// A shared instance that only sets IsSuccessful.
        /// </summary>
        public readonly static TokenInitializationResult Success = new() { IsSuccessful = true };
        public static TokenInitializationResult Failure = new() { IsGeneralFailure = true };

        /// <summary>
        /// If the token was initialized successfully
        /// </summary>
        public bool IsSuccessful { get; init; }

        public bool IsGeneralFailure { get; init; }

        public PasswordProblem PasswordProblem { get; init; }

        public InitializationFailure InitializationFailure { get; init; }

        /// <summary>
        /// Both Fail overloads leave IsSuccessful false and set only the reason they are given.
        /// </summary>
        public static TokenInitializationResult Fail(PasswordProblem password)
        {
            return new TokenInitializationResult() { PasswordProblem = password };
        }

        public static TokenInitializationResult Fail(InitializationFailure failure)
        {
            return new TokenInitializationResult() { InitializationFailure = failure };
        }
    }
}
