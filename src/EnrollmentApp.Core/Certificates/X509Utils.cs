/*
 * Turns parts of a BouncyCastle certificate or name into simpler forms: the raw subject key
 * identifier bytes, a KeyUsage built from the certificate's key-usage flags, and a map from
 * attribute OID to its values. The methods keep no state and each reads only the object passed in.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System.Collections.Generic;

namespace EnrollmentApp.Core.Certificates;

/// <summary>
/// Certificate utilities.
/// </summary>
public class X509Utils
{
    /// <summary>
    /// The subject key identifier OID.
    /// </summary>
    public static readonly DerObjectIdentifier SubjectKeyIdentifierOid = X509Extensions.SubjectKeyIdentifier;

    /// <summary>
    /// Retrieves the specified certificate's key identifier.
    /// </summary>
    /// <param name="certificate">The certificate.</param>
    /// <returns>The certificate's subject key identifier or <see langword="null"/> if not found.</returns>
    public static byte[]? GetSubjectKeyIdentifier(X509Certificate certificate)
    {
        // The returned OCTET STRING wraps the DER encoding of the extension, so its octets must be
        // parsed again to reach the identifier itself.
        Asn1OctetString? extensionValue = certificate.GetExtensionValue(SubjectKeyIdentifierOid);
        if (extensionValue is null)
            return null;

        byte[] subjectCertKeyIdentifier = extensionValue.GetOctets();
        SubjectKeyIdentifier ski = SubjectKeyIdentifier.GetInstance(subjectCertKeyIdentifier);
        return ski.GetKeyIdentifier();
    }

    public static KeyUsage GetKeyUsage(X509Certificate certificate)
    {
        // Each array index is a bit position of the key-usage bit string; a certificate without
        // the extension gives null, which becomes an empty KeyUsage with value 0.
        bool[] keyUsage = certificate.GetKeyUsage();
        if (keyUsage is null)
            return new KeyUsage(0);
        
        int keyUsageInt = 0;
        for (int i = 0; i < keyUsage.Length; i++)
        {
            if (!keyUsage[i])
                continue;
            
            // Indexes above 8 match no case and are dropped. Example: flags true at 0 and 2 give
            // DigitalSignature | KeyEncipherment.
            switch (i)
            {
                case 0:
                    keyUsageInt |= KeyUsage.DigitalSignature;
                    break;
                case 1:
                    keyUsageInt |= KeyUsage.NonRepudiation;
                    break;
                case 2:
                    keyUsageInt |= KeyUsage.KeyEncipherment;
                    break;
                case 3:
                    keyUsageInt |= KeyUsage.DataEncipherment;
                    break;
                case 4:
                    keyUsageInt |= KeyUsage.KeyAgreement;
                    break;
                case 5:
                    keyUsageInt |= KeyUsage.KeyCertSign;
                    break;
                case 6:
                    keyUsageInt |= KeyUsage.CrlSign;
                    break;
                case 7:
                    keyUsageInt |= KeyUsage.EncipherOnly;
                    break;
                case 8:
                    keyUsageInt |= KeyUsage.DecipherOnly;
                    break;
            }
        }

        return new KeyUsage(keyUsageInt);
    }

    public static IDictionary<string, IList<string>> ParseX509Name(X509Name name)
    {
        // Note: Duplicates can be present!
        IList<DerObjectIdentifier> nameIdList = name.GetOidList();
        // The OID and value lists are parallel, so index i of one pairs with index i of the other.
        IList<string> nameValueList = name.GetValueList();

        Dictionary<string, IList<string>> final = new Dictionary<string, IList<string>>(nameIdList.Count);
        for (int i = 0; i < nameIdList.Count; i++)
        {
            DerObjectIdentifier id = nameIdList[i];
            string value = nameValueList[i];

            // Repeated attributes collect into one list in name order; two entries with the same
            // OID, values A then B, give that OID's dotted string mapped to [A, B].
            if (final.ContainsKey(id.Id))
            {
                final[id.Id].Add(value);
            }
            else
            {
                final.Add(id.Id, new List<string> { value });
            }
        }

        return final;
    }
}
