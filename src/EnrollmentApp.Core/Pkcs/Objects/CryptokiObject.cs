/*
 * Base for objects written to a token. Subclasses list their attributes in Serialize, and
 * CreateObjectAsync creates them with a single synchronous CreateObject call on the given session,
 * then wraps the handle in a completed task.
 */
using EnrollmentApp.Core.Pkcs.Objects.Abstractions;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace EnrollmentApp.Core.Pkcs.Objects
{
    public abstract class CryptokiObject(IObjectAttributeFactory attributeFactory) : ICryptokiObject
    {
        protected IObjectAttributeFactory AttributeFactory { get; } = attributeFactory;

        public abstract IEnumerable<IObjectAttribute> Serialize();

        public Task<IObjectHandle> CreateObjectAsync(ISession session) =>
            Task.FromResult(session.CreateObject(Serialize().ToList()));
    }
}
