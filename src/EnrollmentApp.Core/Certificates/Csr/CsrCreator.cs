/*
 * Builds a PKCS#10 certificate request for an RSA key pair held on a PKCS#11 token, with the
 * signature made by the token. GenerateCsr gathers key usage, an optional email SAN and optional
 * extended key usages into an extension-request attribute. It reads the public modulus and
 * exponent from the token and lets BouncyCastle produce the bytes to sign. The token signs them
 * with the supplied mechanism, the signature is attached, and the DER result is returned as PEM.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EnrollmentApp.Core.Certificates.Models;
using EnrollmentApp.Core.Pkcs;
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities.Encoders;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace EnrollmentApp.Core.Certificates.Csr
{
    public class CsrCreator(ISession session, IMechanism mechanism, TokenKeyPair keyPair)
    {
        private readonly ISession _session = session ?? throw new ArgumentNullException(nameof(session));
        private readonly IMechanism _mechanism = mechanism ?? throw new ArgumentNullException(nameof(mechanism));
        private readonly TokenKeyPair _keyPair = keyPair ?? throw new ArgumentNullException(nameof(keyPair));

        private readonly List<CKA> _publicKeyAttributes = new() { CKA.CKA_PUBLIC_EXPONENT, CKA.CKA_MODULUS };

        protected RsaKeyParameters GetRsaPublicKeyParameters(IObjectHandle publicKey)
        {
            // Requests only the modulus and the exponent. If either is missing from the result,
            // its value stays zero.
            var attributes = _session.GetAttributeValue(publicKey, _publicKeyAttributes);

            var exponent = BigInteger.Zero;
            var modulus = BigInteger.Zero;
            foreach (var attr in attributes)
            {
                switch (attr.Type)
                {
                    case (ulong)CKA.CKA_MODULUS:
                        // Sign 1 reads the bytes as an unsigned big-endian number, so a leading
                        // byte of 0x80 or more is not taken as negative.
                        modulus = new BigInteger(1, attr.GetValueAsByteArray());
                        break;
                    case (ulong)CKA.CKA_PUBLIC_EXPONENT:
                        exponent = new BigInteger(1, attr.GetValueAsByteArray());
                        break;
                }
            }

            return new RsaKeyParameters(false, modulus, exponent);
        }

        protected void AddDefaultExtensions(X509ExtensionsGenerator generator, CsrProperties creationOptions)
        {
            generator.AddExtension(X509Extensions.KeyUsage, false,
                creationOptions.KeyUsage);
            
            // Key usage is always added as non-critical. The SAN is added only when an email is
            // given, as a single RFC 822 name.
            if (creationOptions.EmailSAN != null)
            {
                var san = new DerSequence(new GeneralName(GeneralName.Rfc822Name, creationOptions.EmailSAN));
                generator.AddExtension(X509Extensions.SubjectAlternativeName, false, san);
            }
        }

        protected void AddEnhancedKeyUsageExtensions(X509ExtensionsGenerator generator, string[] enhancedKeyUsageExtensions)
        {
            var oidCollection = new OidCollection();
            foreach (var ekuString in enhancedKeyUsageExtensions)
            {
                // Each entry must look like "OID = 1.3.6.1.5.5.7.3.2". Cutting the first six
                // characters leaves the dotted OID.
                if (!ekuString.StartsWith("OID = "))
                {
                    throw new ArgumentException("Invalid entry in enhanced key usage extensions, must begin with 'OID = '",
                        nameof(enhancedKeyUsageExtensions));
                }

                oidCollection.Add(new Oid(ekuString[6..]));
            }

            // The .NET extension supplies the DER value and its OID, which are copied into
            // BouncyCastle's generator as non-critical. An empty array still adds the extension,
            // with no usages in it.
            var extension = new X509EnhancedKeyUsageExtension(oidCollection, false);
            generator.AddExtension(new DerObjectIdentifier(extension.Oid.Value), extension.Critical, extension.RawData);
        }

        public string GenerateCsr(CsrProperties properties)
        {
            // Only RSA keys are supported; any other key pair type throws before anything is read
            // or signed.
            if (_keyPair.Type != KeyPairType.RSA)
                throw new NotImplementedException();
            
            // The request declares SHA-512 with RSA, so the mechanism given to the constructor
            // must produce that kind of signature or the request will not verify.
            var signatureAlgorithm = PkcsObjectIdentifiers.Sha512WithRsaEncryption.Id;

            var extensionsGenerator = new X509ExtensionsGenerator();
            AddDefaultExtensions(extensionsGenerator, properties);
            if (properties.EnhancedKeyUsageExtension != null)
            {
                AddEnhancedKeyUsageExtensions(extensionsGenerator, properties.EnhancedKeyUsageExtension);
            }

            var extensions = extensionsGenerator.Generate();
            var attribute = new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest,
                new DerSet(extensions));

            var publicKey = GetRsaPublicKeyParameters(_keyPair.PublicKey);

            // Delay-signed means the request is assembled without a private key, so the signature
            // can be made on the token.
            var pkcs10Request = new Pkcs10CertificationRequestDelaySigned(signatureAlgorithm, properties.SubjectDN,
                publicKey,
                new DerSet(attribute));

            var dataToSign = pkcs10Request.GetDataToSign();

            // Sign runs on the token with the private key handle and returns the raw signature
            // over the bytes from GetDataToSign.
            byte[] signature = _session.Sign(_mechanism, _keyPair.PrivateKey, dataToSign);

            pkcs10Request.SignRequest(signature);

            return PemEncoder.Encode(PemTypes.CertificateRequest, pkcs10Request.GetDerEncoded());
        }
    }
}
