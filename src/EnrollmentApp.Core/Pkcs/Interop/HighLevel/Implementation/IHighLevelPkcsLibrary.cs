/*
 * Exposes a raw native library handle as an IntPtr.
 */
using System;
using Net.Pkcs11Interop.Common;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel.Implementation
{
    public interface IHighLevelPkcsLibrary
    {
        IntPtr LibraryHandle { get; }
    }
}
