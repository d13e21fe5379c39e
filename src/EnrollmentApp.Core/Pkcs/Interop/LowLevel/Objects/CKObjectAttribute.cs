/*
 * Mirrors the PKCS#11 attribute layout: type, value pointer and byte length, packed with no
 * padding between fields.
 */
using System;
using System.Runtime.InteropServices;

namespace EnrollmentApp.Core.Pkcs.Interop.LowLevel.Objects
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct CKObjectAttribute
    {
        public CULong type;
        public IntPtr value;
        public CULong valueLen;
    }
}
