/*
 * Turns key usage bits and extended key usage OIDs into display text. Each one maps to a resource
 * key, and the injected localizer supplies the text for that key. Key usages go through a fixed
 * bit table read in order, and extended key usages go through a dictionary keyed by OID.
 */
using Microsoft.Extensions.Localization;
using Org.BouncyCastle.Asn1.X509;

namespace EnrollmentApp.Certificates;

/// <summary>
/// Names key usages and the known extended key usage OIDs in the texts of <typeparamref name="T"/>.
/// </summary>
public class KeyUsageLocalizer<T>(IStringLocalizer<T> localizer)
{
    private static readonly (int Bit, string Key)[] KeyUsages =
    [
        (KeyUsage.DigitalSignature, "KeyUsage_DigitalSignature"),
        (KeyUsage.NonRepudiation, "KeyUsage_NonRepudiation"),
        (KeyUsage.KeyEncipherment, "KeyUsage_KeyEncipherment"),
        (KeyUsage.DataEncipherment, "KeyUsage_DataEncipherment"),
        (KeyUsage.KeyAgreement, "KeyUsage_KeyAgreement"),
        (KeyUsage.KeyCertSign, "KeyUsage_KeyCertSign"),
        (KeyUsage.CrlSign, "KeyUsage_CrlSign"),
        (KeyUsage.EncipherOnly, "KeyUsage_EncipherOnly"),
        (KeyUsage.DecipherOnly, "KeyUsage_DecipherOnly"),
    ];

    private static readonly Dictionary<string, string> ExtendedKeyUsages = new()
    {
        ["1.3.6.1.5.5.7.3.1"] = "Eku_ServerAuthentication",
        ["1.3.6.1.5.5.7.3.2"] = "Eku_ClientAuthentication",
        ["1.3.6.1.5.5.7.3.3"] = "Eku_CodeSigning",
        ["1.3.6.1.5.5.7.3.4"] = "Eku_EmailProtection",
        ["1.3.6.1.5.5.7.3.8"] = "Eku_TimeStamping",
        ["1.3.6.1.5.5.7.3.9"] = "Eku_OcspSigning",
        ["1.3.6.1.4.1.311.20.2.2"] = "Eku_SmartcardLogon",
        ["1.3.6.1.4.1.311.10.3.12"] = "Eku_DocumentSigning",
    };

    /// <summary>
    /// Yields one name per set bit in table order, and nothing for null; for example, a usage with
    /// DigitalSignature and KeyEncipherment set yields those two names in that order.
    /// </summary>
    public IEnumerable<string> GetKeyUsageNames(KeyUsage? keyUsage)
    {
        if (keyUsage is null)
            yield break;

        foreach (var (bit, key) in KeyUsages)
        {
            if ((keyUsage.IntValue & bit) != 0)
                yield return localizer[key];
        }
    }

    /// <summary>
    /// Returns null for any OID that is not in the table.
    /// </summary>
    public string? GetExtendedKeyUsageName(string oid) =>
        ExtendedKeyUsages.TryGetValue(oid, out var key) ? localizer[key] : null;
}
