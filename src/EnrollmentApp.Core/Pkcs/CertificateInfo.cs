using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace EnrollmentApp.Core.Pkcs
{
    /// <summary>
    /// Contains information about a certificate on a device
    /// </summary>
    public record CertificateInfo
    {
        /// <summary>
        /// The X509 representation of the certificate
        /// </summary>
        public required X509Certificate Certificate { get; init; }

        /// <summary>
        /// The id of the associated key pair identifier on the device
        /// </summary>
        public required byte[] Id { get; init; }

        /// <summary>
        /// SubjectName.CommonName
        /// </summary>
        public required string CommonName { get; init; }
    }
}
