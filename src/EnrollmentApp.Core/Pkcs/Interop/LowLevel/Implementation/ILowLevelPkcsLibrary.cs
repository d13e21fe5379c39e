/*
 * Exposes a raw native library handle plus its associated TokenLibrary value.
 */
using System;
using Net.Pkcs11Interop.Common;

namespace EnrollmentApp.Core.Pkcs.Interop.LowLevel.Implementation
{
    public interface ILowLevelPkcsLibrary
    {
        IntPtr LibraryHandle { get; }
        public TokenLibrary TokenLibrary { get; }
    }
}
