/*
 * Describes an X.509 certificate as the PKCS#11 attributes that CryptokiObject.CreateObjectAsync
 * writes to a token. A certificate comes in either as a token attribute holding DER bytes or as a
 * parsed BouncyCastle certificate, and both constructors end in the second one. That constructor
 * derives the id and the label once. Serialize then combines them with DER encodings of the
 * subject, issuer, serial number and the whole certificate.
 */
using System.Security.Cryptography;
using EnrollmentApp.Core.Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace EnrollmentApp.Core.Pkcs.Objects
{
    /// <summary>
    /// An X.509 certificate object on the token. Its id is the certificate's subject key identifier
    /// (the SHA-1 of its public key where the certificate has none), so it can be found again from
    /// the certificate alone.
    /// </summary>
    public class CertificateObject : CryptokiObject
    {
        public X509Certificate Certificate { get; }
        public byte[] Id { get; }
        public string CommonName { get; }

        /// <summary>
        /// Reads the attribute's raw value as DER certificate bytes and passes the parsed
        /// certificate on to the other constructor.
        /// </summary>
        public CertificateObject(IObjectAttribute valueAttribute, IObjectAttributeFactory attributeFactory)
            : this(new X509Certificate(valueAttribute.GetValueAsByteArray()), attributeFactory)
        {
        }

        public CertificateObject(X509Certificate certificate, IObjectAttributeFactory attributeFactory) : base(attributeFactory)
        {
            Certificate = certificate;
            // When GetSubjectKeyIdentifier returns null, the id is the SHA-1 of the raw subject
            // public key bits, which is always 20 bytes.
            Id = X509Utils.GetSubjectKeyIdentifier(certificate)
                 ?? SHA1.HashData(certificate.CertificateStructure.SubjectPublicKeyInfo.PublicKey.GetBytes());
            // Takes the first common name of the subject, so a subject with CN=Test User and
            // O=Example gives Test User; without any CN the whole subject DN string becomes the
            // label.
            CommonName = X509Utils.ParseX509Name(certificate.SubjectDN)
                             .TryGetValue(X509ObjectIdentifiers.CommonName.Id, out var names)
                ? names[0]
                : certificate.SubjectDN.ToString();
        }

        /// <summary>
        /// CKA_PRIVATE false makes the certificate readable without a login, CKA_SERIAL_NUMBER
        /// holds the DER INTEGER encoding rather than the bare number, and CKA_ID is the id derived
        /// in the constructor.
        /// </summary>
        public override IEnumerable<IObjectAttribute> Serialize() =>
        [
            AttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
            AttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
            AttributeFactory.Create(CKA.CKA_TOKEN, true),
            AttributeFactory.Create(CKA.CKA_PRIVATE, false),
            AttributeFactory.Create(CKA.CKA_LABEL, CommonName),
            AttributeFactory.Create(CKA.CKA_ID, Id),
            AttributeFactory.Create(CKA.CKA_SUBJECT, Certificate.SubjectDN.GetDerEncoded()),
            AttributeFactory.Create(CKA.CKA_ISSUER, Certificate.IssuerDN.GetDerEncoded()),
            AttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, new Org.BouncyCastle.Asn1.DerInteger(Certificate.SerialNumber).GetDerEncoded()),
            AttributeFactory.Create(CKA.CKA_VALUE, Certificate.GetEncoded()),
        ];
    }
}
