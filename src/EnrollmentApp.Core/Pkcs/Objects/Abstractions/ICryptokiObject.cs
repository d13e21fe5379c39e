/*
 * An object that lists its PKCS#11 attributes and can create itself on a given session, returning
 * the new object's handle.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EnrollmentApp.Core.Pkcs.Objects.Abstractions
{
    public interface ICryptokiObject
    {
        public IEnumerable<IObjectAttribute> Serialize();
        public Task<IObjectHandle> CreateObjectAsync(ISession session);
    }
}
