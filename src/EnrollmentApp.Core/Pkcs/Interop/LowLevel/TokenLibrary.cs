/*
 * The four exports are looked up once, in the constructor, and turned into cdecl delegates. Each
 * public method converts its ulong or uint arguments to CULong and derives buffer lengths from the
 * arrays it is given. It then calls the native function and reads the returned value as a CKR.
 * ETC_InitTokenInit hands back through its ref parameter a session id, the kind of value that
 * ETC_InitPIN and ETC_InitTokenFinal take.
 */
using System.Runtime.InteropServices;
using Net.Pkcs11Interop.Common;

namespace EnrollmentApp.Core.Pkcs.Interop.LowLevel
{
    /// <summary>
    /// Binds the vendor's staged initialization and role link exports from a loaded PKCS#11
    /// library. CK_ULONG is C unsigned long, so it is passed as CULong.
    /// </summary>
    public class TokenLibrary
    {
        /// <summary>
        /// Fixed label size in bytes: ETC_InitTokenInit cuts longer labels and pads shorter ones
        /// with spaces.
        /// </summary>
        private const int LabelLength = 32;

        /// <summary>
        /// Each delegate must match its native function's parameter list exactly, because the
        /// marshaller has no way to check it against the export.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CULong InitTokenInitDelegate(CULong slotId, byte[] soPin, CULong soPinLen, CULong retryCounter, byte[] label, out CULong session);

        /// <summary>
        /// toBeChanged travels as a single byte, 1 for true and 0 for false, as ETC_InitPIN sets
        /// it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CULong InitPinDelegate(CULong session, byte[] pin, CULong pinLen, CULong retryCounter, byte toBeChanged);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CULong InitTokenFinalDelegate(CULong session);

        /// <summary>
        /// puk and newPuk may be null; Length then passes 0 as their lengths.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CULong RepairRoleLinkDelegate(CULong session, CULong userType, byte[] adminPin, CULong adminPinLen,
            byte[] newAdminPin, CULong newAdminPinLen, byte[]? puk, CULong pukLen, byte[]? newPuk, CULong newPukLen);

        private readonly InitTokenInitDelegate _initTokenInit;
        private readonly InitPinDelegate _initPin;
        private readonly InitTokenFinalDelegate _initTokenFinal;
        private readonly RepairRoleLinkDelegate _repairRoleLink;

        /// <summary>
        /// NativeLibrary.GetExport throws when a name is missing, so a TokenLibrary exists only for
        /// a module exporting all four functions.
        /// </summary>
        public TokenLibrary(IntPtr libraryHandle)
        {
            _initTokenInit = Bind<InitTokenInitDelegate>(libraryHandle, "ETC_InitTokenInit");
            _initPin = Bind<InitPinDelegate>(libraryHandle, "ETC_InitPIN");
            _initTokenFinal = Bind<InitTokenFinalDelegate>(libraryHandle, "ETC_InitTokenFinal");
            _repairRoleLink = Bind<RepairRoleLinkDelegate>(libraryHandle, "ETC_RepairRoleLink");
        }

        private static T Bind<T>(IntPtr libraryHandle, string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(libraryHandle, name));

        /// <summary>
        /// Byte length as a CULong, or 0 for null; for example, a 6-byte PIN buffer gives 6.
        /// </summary>
        private static CULong Length(byte[]? buffer) => new((nuint)(buffer?.Length ?? 0));

        public CKR ETC_InitTokenInit(ulong slotId, byte[] soPin, ulong retryCounter, byte[] label, ref ulong sessionId)
        {
            // The label is handed over as 32 bytes, padded with spaces.
            var paddedLabel = Enumerable.Repeat((byte)' ', LabelLength).ToArray();
            // Copies at most 32 bytes: a 40-byte label keeps its first 32 bytes, and a 5-byte
            // label fills bytes 0 to 4 and keeps 27 trailing spaces.
            Array.Copy(label, paddedLabel, Math.Min(label.Length, LabelLength));

            var rv = _initTokenInit(new CULong((nuint)slotId), soPin, Length(soPin), new CULong((nuint)retryCounter), paddedLabel, out var session);
            // The out session value is copied to the caller whatever the return code is.
            sessionId = session.Value;
            // The native result, widened to ulong, is read as a CKR, where CKR_OK is 0.
            return (CKR)(ulong)rv.Value;
        }

        public CKR ETC_InitPIN(ulong sessionId, byte[] pin, ulong retryCounter, bool toBeChanged) =>
            (CKR)(ulong)_initPin(new CULong((nuint)sessionId), pin, Length(pin), new CULong((nuint)retryCounter), toBeChanged ? (byte)1 : (byte)0).Value;

        public CKR ETC_InitTokenFinal(ulong sessionId) =>
            (CKR)(ulong)_initTokenFinal(new CULong((nuint)sessionId)).Value;

        public CKR ETC_RepairRoleLink(ulong sessionId, uint userType, byte[] adminPin, byte[] newAdminPin, byte[]? puk, byte[]? newPuk) =>
            (CKR)(ulong)_repairRoleLink(new CULong((nuint)sessionId), new CULong(userType), adminPin, Length(adminPin),
                newAdminPin, Length(newAdminPin), puk, Length(puk), newPuk, Length(newPuk)).Value;
    }
}
