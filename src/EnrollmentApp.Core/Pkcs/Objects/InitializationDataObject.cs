/*
 * Describes the marker data object as PKCS#11 attributes for CryptokiObject.CreateObjectAsync to
 * write. Its label is the applicationId given at construction, and its CKA_APPLICATION is the
 * encoded Initialization type, for example EnrollmentApp.Initialization.
 */
using EnrollmentApp.Core.Pkcs.Objects.Abstractions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace EnrollmentApp.Core.Pkcs.Objects
{
    /// <summary>
    /// Public token data object whose value true marks the token as initialized by this app.
    /// </summary>
    public class InitializationDataObject(IObjectAttributeFactory attributeFactory, string applicationId)
        : CryptokiObject(attributeFactory), IDataObject
    {
        public DataObjectType Type => DataObjectType.Initialization;

        /// <summary>
        /// CKA_TOKEN true keeps the object on the token after the session ends, and CKA_PRIVATE
        /// false lets it be read without a login.
        /// </summary>
        public override IEnumerable<IObjectAttribute> Serialize() =>
        [
            AttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
            AttributeFactory.Create(CKA.CKA_TOKEN, true),
            AttributeFactory.Create(CKA.CKA_PRIVATE, false),
            AttributeFactory.Create(CKA.CKA_LABEL, applicationId),
            AttributeFactory.Create(CKA.CKA_APPLICATION, DataObjectEncoding.GetEncoded(Type)),
            AttributeFactory.Create(CKA.CKA_VALUE, true),
        ];
    }
}
