using System;
using EnrollmentApp.Core.Pkcs.Interop.LowLevel.Sessions;
using Net.Pkcs11Interop.Common;

namespace EnrollmentApp.Core.Pkcs.Interop.LowLevel.Implementation
{
    public interface ILowLevelPkcsLibrary
    {
        IntPtr LibraryHandle { get; }
        public TokenLibrary TokenLibrary { get; }
    }
}
