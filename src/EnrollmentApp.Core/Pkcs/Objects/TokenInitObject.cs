/*
 * Builds the hardware-feature object of type ETCKH.TOKEN_OBJECT that carries settings into the
 * staged initialization. The two flags are written every time. NewPIN, NewPUK and CurrentPUK
 * become attributes only when set, so a caller decides which values the token receives by leaving
 * the others null.
 */
using EnrollmentApp.Core.Pkcs.Vendor;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace EnrollmentApp.Core.Pkcs.Objects
{
    /// <summary>
    /// The vendor's token init object, created during the staged initialization.
    /// </summary>
    public class TokenInitObject(IObjectAttributeFactory attributeFactory) : CryptokiObject(attributeFactory)
    {
        public bool SupportsLinkMode { get; set; }
        public bool IsLinkMode { get; set; }
        public string? NewPIN { get; set; }
        public string? NewPUK { get; set; }
        public string? CurrentPUK { get; set; }

        public override IEnumerable<IObjectAttribute> Serialize()
        {
            var attributes = new List<IObjectAttribute>
            {
                AttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_HW_FEATURE),
                AttributeFactory.Create(CKA.CKA_HW_FEATURE_TYPE, ETCKH.TOKEN_OBJECT),
                AttributeFactory.Create(ETCKA.ETCKA_CC, SupportsLinkMode),
                AttributeFactory.Create(ETCKA.ETCKA_IDP_CC_LINK, IsLinkMode),
            };
            // A null value leaves the attribute out entirely, while an empty string is still added
            // as an attribute.
            if (NewPIN is not null)
                attributes.Add(AttributeFactory.Create(ETCKA.ETCKA_IMPORT_PIN, NewPIN));
            if (NewPUK is not null)
                attributes.Add(AttributeFactory.Create(ETCKA.ETCKA_PUK, NewPUK));
            if (CurrentPUK is not null)
                attributes.Add(AttributeFactory.Create(ETCKA.ETCKA_IDP_CURRENT_PUK, CurrentPUK));
            return attributes;
        }
    }
}
