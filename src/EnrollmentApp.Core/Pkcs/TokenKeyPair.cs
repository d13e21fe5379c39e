using Net.Pkcs11Interop.HighLevelAPI;

namespace EnrollmentApp.Core.Pkcs
{
    /// <summary>
    /// Describes a generated key pair.
    /// </summary>
    public class TokenKeyPair
    {
        public KeyPairType Type { get; set; }

        /// <summary>
        /// Handles to the generated public and private key objects on the device.
        /// </summary>
        public required IObjectHandle PublicKey { get; init; }

        public required IObjectHandle PrivateKey { get; init; }
    }
}
