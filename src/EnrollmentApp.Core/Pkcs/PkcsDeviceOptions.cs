namespace EnrollmentApp.Core.Pkcs
{
    /// <summary>
    /// Options used when formatting or initializing a device
    /// </summary>
    public class PkcsDeviceOptions
    {
        /// <summary>
        /// The default label used for the key, decrypt, derive token
        /// </summary>
        public required string KeyLabel { get; set; }

        /// <summary>
        /// A data object application ID with maximum length of 32 bytes
        /// </summary>
        public required string DataObjectApplicationId { get; set; }
    }
}
