/*
 * Adapts a Pkcs11Interop session so callers can use it both as a standard ISession and through
 * IAppPkcsSession, while also reaching a token-level repair call. Apart from RepairRoleLink, each
 * member forwards to the wrapped Session unchanged, so results, out values and exceptions come
 * straight from it. RepairRoleLink instead encodes its text arguments as UTF-8 and passes them,
 * with the wrapped session's id, to TokenLibrary. It turns any return code other than CKR_OK into
 * a Pkcs11Exception. Lifetime stays with the wrapped session: CloseSession and Dispose act on it
 * directly, so disposing this wrapper is enough.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using EnrollmentApp.Core.Pkcs.Interop.LowLevel;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel
{
	public class AppPkcsSession : ISession, IAppPkcsSession
	{
		/// <summary>
		/// Kept alongside TokenLibrary so the wrapper carries the same pair of libraries as the
		/// slot wrapper that creates sessions.
		/// </summary>
		protected LowLevelPkcs11Library LowLevelLibrary { get; }
		/// <summary>
		/// Token library that RepairRoleLink calls directly, bypassing the wrapped session.
		/// </summary>
		protected TokenLibrary TokenLibrary { get; }
		/// <summary>
		/// Fixed to UTF-8 in the constructor, so PIN byte lengths depend on their characters:
		/// "1234" becomes 4 bytes, but a PIN containing "é" gains an extra byte for that character.
		/// </summary>
		protected Encoding TextEncoding { get; }

		/// <summary>
		/// These three properties read through to the wrapped session on every access and hold no
		/// copy, so they always match it.
		/// </summary>
		public Pkcs11InteropFactories Factories => Session.Factories;
		public ulong SessionId => Session.SessionId;
		public bool CloseWhenDisposed => Session.CloseWhenDisposed;
		/// <summary>
		/// The wrapped session that every standard call is forwarded to.
		/// </summary>
		public ISession Session { get; }

		/// <summary>
		/// No argument is checked here; a null session only fails later, when a member reads
		/// through it.
		/// </summary>
		public AppPkcsSession(ISession session, LowLevelPkcs11Library lowLevelLibrary, TokenLibrary tokenLibrary)
		{
			Session = session;
			LowLevelLibrary = lowLevelLibrary;
			TokenLibrary = tokenLibrary;
			TextEncoding = Encoding.UTF8;
		}

		/// <summary>
		/// Admin PIN and new admin PIN are required: Encoding.GetBytes throws ArgumentNullException
		/// for a null string, before any token call. PUK and new PUK may be null and are then
		/// passed as null buffers rather than empty ones.
		/// </summary>
		public void RepairRoleLink(CKU userType, string adminPin, string newAdminPin, string puk, string newPuk)
		{
			byte[] adminPinBuff = TextEncoding.GetBytes(adminPin);
			byte[] newAdminPinBuff = TextEncoding.GetBytes(newAdminPin);
			byte[] pukBuff = puk != null ? TextEncoding.GetBytes(puk) : null;
			byte[] newPukBuff = newPuk != null ? TextEncoding.GetBytes(newPuk) : null;

			// The session is identified to the token library only by its numeric id. userType is
			// narrowed to uint, so standard values such as CKU_USER (1) pass through unchanged.
			CKR rv = TokenLibrary.ETC_RepairRoleLink(SessionId, (uint)userType, adminPinBuff, newAdminPinBuff, pukBuff, newPukBuff);
			if (rv != CKR.CKR_OK)
			{
				// Reported the same way as Pkcs11Interop failures, so callers can catch one
				// exception type and read the return code from it.
				throw new Pkcs11Exception("ETC_RepairRoleLink", rv);
			}
		}

		/// <summary>
		/// Both legacy parallel-function calls are passed through as-is, so their result is
		/// whatever the wrapped session and token report.
		/// </summary>
		public void CancelFunction()
		{
			Session.CancelFunction();
		}

		public void CloseSession()
		{
			Session.CloseSession();
		}

		public IObjectHandle CopyObject(IObjectHandle objectHandle, List<IObjectAttribute> attributes)
		{
			return Session.CopyObject(objectHandle, attributes);
		}

		public IObjectHandle CreateObject(List<IObjectAttribute> attributes)
		{
			return Session.CreateObject(attributes);
		}

		public byte[] Decrypt(IMechanism mechanism, IObjectHandle keyHandle, byte[] encryptedData)
		{
			return Session.Decrypt(mechanism, keyHandle, encryptedData);
		}

		/// <summary>
		/// In the stream overloads, data is processed in chunks. The bufferLength overloads set the
		/// chunk size, and the others use the library's default.
		/// </summary>
		public void Decrypt(IMechanism mechanism, IObjectHandle keyHandle, Stream inputStream, Stream outputStream)
		{
			Session.Decrypt(mechanism, keyHandle, inputStream, outputStream);
		}

		public void Decrypt(IMechanism mechanism, IObjectHandle keyHandle, Stream inputStream, Stream outputStream, int bufferLength)
		{
			Session.Decrypt(mechanism, keyHandle, inputStream, outputStream, bufferLength);
		}

		/// <summary>
		/// Dual-function overloads run both mechanisms in one pass over the data and return both
		/// results through out parameters or the return value.
		/// </summary>
		public void DecryptDigest(IMechanism digestingMechanism, IMechanism decryptionMechanism, IObjectHandle keyHandle, byte[] data, out byte[] digest, out byte[] decryptedData)
		{
			Session.DecryptDigest(digestingMechanism, decryptionMechanism, keyHandle, data, out digest, out decryptedData);
		}

		public byte[] DecryptDigest(IMechanism digestingMechanism, IMechanism decryptionMechanism, IObjectHandle keyHandle, Stream inputStream, Stream outputStream)
		{
			return Session.DecryptDigest(digestingMechanism, decryptionMechanism, keyHandle, inputStream, outputStream);
		}

		public byte[] DecryptDigest(IMechanism digestingMechanism, IMechanism decryptionMechanism, IObjectHandle keyHandle, Stream inputStream, Stream outputStream, int bufferLength)
		{
			return Session.DecryptDigest(digestingMechanism, decryptionMechanism, keyHandle, inputStream, outputStream, bufferLength);
		}

		public void DecryptVerify(IMechanism verificationMechanism, IObjectHandle verificationKeyHandle, IMechanism decryptionMechanism, IObjectHandle decryptionKeyHandle, byte[] data, byte[] signature, out byte[] decryptedData, out bool isValid)
		{
			Session.DecryptVerify(verificationMechanism, verificationKeyHandle, decryptionMechanism, decryptionKeyHandle, data, signature, out decryptedData, out isValid);
		}

		public void DecryptVerify(IMechanism verificationMechanism, IObjectHandle verificationKeyHandle, IMechanism decryptionMechanism, IObjectHandle decryptionKeyHandle, Stream inputStream, Stream outputStream, byte[] signature, out bool isValid)
		{
			Session.DecryptVerify(verificationMechanism, verificationKeyHandle, decryptionMechanism, decryptionKeyHandle, inputStream, outputStream, signature, out isValid);
		}

		public void DecryptVerify(IMechanism verificationMechanism, IObjectHandle verificationKeyHandle, IMechanism decryptionMechanism, IObjectHandle decryptionKeyHandle, Stream inputStream, Stream outputStream, byte[] signature, out bool isValid, int bufferLength)
		{
			Session.DecryptVerify(verificationMechanism, verificationKeyHandle, decryptionMechanism, decryptionKeyHandle, inputStream, outputStream, signature, out isValid, bufferLength);
		}

		/// <summary>
		/// Any new key, object or derived handle returned here belongs to the wrapped session's
		/// token. It is only usable through sessions on that token.
		/// </summary>
		public IObjectHandle DeriveKey(IMechanism mechanism, IObjectHandle baseKeyHandle, List<IObjectAttribute> attributes)
		{
			return Session.DeriveKey(mechanism, baseKeyHandle, attributes);
		}

		public void DestroyObject(IObjectHandle objectHandle)
		{
			Session.DestroyObject(objectHandle);
		}

		public byte[] Digest(IMechanism mechanism, byte[] data)
		{
			return Session.Digest(mechanism, data);
		}

		public byte[] Digest(IMechanism mechanism, Stream inputStream)
		{
			return Session.Digest(mechanism, inputStream);
		}

		public byte[] Digest(IMechanism mechanism, Stream inputStream, int bufferLength)
		{
			return Session.Digest(mechanism, inputStream, bufferLength);
		}

		public void DigestEncrypt(IMechanism digestingMechanism, IMechanism encryptionMechanism, IObjectHandle keyHandle, byte[] data, out byte[] digest, out byte[] encryptedData)
		{
			Session.DigestEncrypt(digestingMechanism, encryptionMechanism, keyHandle, data, out digest, out encryptedData);
		}

		public byte[] DigestEncrypt(IMechanism digestingMechanism, IMechanism encryptionMechanism, IObjectHandle keyHandle, Stream inputStream, Stream outputStream)
		{
			return Session.DigestEncrypt(digestingMechanism, encryptionMechanism, keyHandle, inputStream, outputStream);
		}

		public byte[] DigestEncrypt(IMechanism digestingMechanism, IMechanism encryptionMechanism, IObjectHandle keyHandle, Stream inputStream, Stream outputStream, int bufferLength)
		{
			return Session.DigestEncrypt(digestingMechanism, encryptionMechanism, keyHandle, inputStream, outputStream, bufferLength);
		}

		public byte[] DigestKey(IMechanism mechanism, IObjectHandle keyHandle)
		{
			return Session.DigestKey(mechanism, keyHandle);
		}

		/// <summary>
		/// Whether this also closes the token session follows the wrapped session's
		/// CloseWhenDisposed setting.
		/// </summary>
		public void Dispose()
		{
			Session.Dispose();
		}

		public byte[] Encrypt(IMechanism mechanism, IObjectHandle keyHandle, byte[] data)
		{
			return Session.Encrypt(mechanism, keyHandle, data);
		}

		public void Encrypt(IMechanism mechanism, IObjectHandle keyHandle, Stream inputStream, Stream outputStream)
		{
			Session.Encrypt(mechanism, keyHandle, inputStream, outputStream);
		}

		public void Encrypt(IMechanism mechanism, IObjectHandle keyHandle, Stream inputStream, Stream outputStream, int bufferLength)
		{
			Session.Encrypt(mechanism, keyHandle, inputStream, outputStream, bufferLength);
		}

		/// <summary>
		/// FindAllObjects runs the whole search in one call. The other three members must be used
		/// in the PKCS#11 order FindObjectsInit, then FindObjects as often as needed, then
		/// FindObjectsFinal before another search starts.
		/// </summary>
		public List<IObjectHandle> FindAllObjects(List<IObjectAttribute> attributes)
		{
			return Session.FindAllObjects(attributes);
		}

		public List<IObjectHandle> FindObjects(int objectCount)
		{
			return Session.FindObjects(objectCount);
		}

		public void FindObjectsFinal()
		{
			Session.FindObjectsFinal();
		}

		public void FindObjectsInit(List<IObjectAttribute> attributes)
		{
			Session.FindObjectsInit(attributes);
		}

		public IObjectHandle GenerateKey(IMechanism mechanism, List<IObjectAttribute> attributes)
		{
			return Session.GenerateKey(mechanism, attributes);
		}

		public void GenerateKeyPair(IMechanism mechanism, List<IObjectAttribute> publicKeyAttributes, List<IObjectAttribute> privateKeyAttributes, out IObjectHandle publicKeyHandle, out IObjectHandle privateKeyHandle)
		{
			Session.GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes, out publicKeyHandle, out privateKeyHandle);
		}

		public byte[] GenerateRandom(int length)
		{
			return Session.GenerateRandom(length);
		}

		/// <summary>
		/// The ulong overload takes raw attribute type values, so types outside the CKA enumeration
		/// can still be requested.
		/// </summary>
		public List<IObjectAttribute> GetAttributeValue(IObjectHandle objectHandle, List<CKA> attributes)
		{
			return Session.GetAttributeValue(objectHandle, attributes);
		}

		public List<IObjectAttribute> GetAttributeValue(IObjectHandle objectHandle, List<ulong> attributes)
		{
			return Session.GetAttributeValue(objectHandle, attributes);
		}

		public void GetFunctionStatus()
		{
			Session.GetFunctionStatus();
		}

		public ulong GetObjectSize(IObjectHandle objectHandle)
		{
			return Session.GetObjectSize(objectHandle);
		}

		/// <summary>
		/// The state blob returned here is meant for SetOperationState, which restores a running
		/// operation using the keys named there.
		/// </summary>
		public byte[] GetOperationState()
		{
			return Session.GetOperationState();
		}

		public ISessionInfo GetSessionInfo()
		{
			return Session.GetSessionInfo();
		}

		/// <summary>
		/// Setting a user PIN through InitPin needs a security-officer login on this session first.
		/// SetPin changes the PIN of whoever is currently logged in.
		/// </summary>
		public void InitPin(string userPin)
		{
			Session.InitPin(userPin);
		}

		public void InitPin(byte[] userPin)
		{
			Session.InitPin(userPin);
		}

		/// <summary>
		/// Login state belongs to the token rather than to this wrapper, so it persists until
		/// Logout or until the session closes.
		/// </summary>
		public void Login(CKU userType, string pin)
		{
			Session.Login(userType, pin);
		}

		public void Login(CKU userType, byte[] pin)
		{
			Session.Login(userType, pin);
		}

		public void Logout()
		{
			Session.Logout();
		}

		public void SeedRandom(byte[] seed)
		{
			Session.SeedRandom(seed);
		}

		public void SetAttributeValue(IObjectHandle objectHandle, List<IObjectAttribute> attributes)
		{
			Session.SetAttributeValue(objectHandle, attributes);
		}

		public void SetOperationState(byte[] state, IObjectHandle encryptionKey, IObjectHandle authenticationKey)
		{
			Session.SetOperationState(state, encryptionKey, authenticationKey);
		}

		public void SetPin(string oldPin, string newPin)
		{
			Session.SetPin(oldPin, newPin);
		}

		public void SetPin(byte[] oldPin, byte[] newPin)
		{
			Session.SetPin(oldPin, newPin);
		}

		public byte[] Sign(IMechanism mechanism, IObjectHandle keyHandle, byte[] data)
		{
			return Session.Sign(mechanism, keyHandle, data);
		}

		/// <summary>
		/// The keyPin overloads supply a context-specific PIN for keys that demand authentication
		/// on each use, before the data is signed.
		/// </summary>
		public byte[] Sign(IMechanism mechanism, IObjectHandle keyHandle, string keyPin, byte[] data)
		{
			return Session.Sign(mechanism, keyHandle, keyPin, data);
		}

		public byte[] Sign(IMechanism mechanism, IObjectHandle keyHandle, byte[] keyPin, byte[] data)
		{
			return Session.Sign(mechanism, keyHandle, keyPin, data);
		}

		public byte[] Sign(IMechanism mechanism, IObjectHandle keyHandle, Stream inputStream)
		{
			return Session.Sign(mechanism, keyHandle, inputStream);
		}

		public byte[] Sign(IMechanism mechanism, IObjectHandle keyHandle, string keyPin, Stream inputStream)
		{
			return Session.Sign(mechanism, keyHandle, keyPin, inputStream);
		}

		public byte[] Sign(IMechanism mechanism, IObjectHandle keyHandle, byte[] keyPin, Stream inputStream)
		{
			return Session.Sign(mechanism, keyHandle, keyPin, inputStream);
		}

		public byte[] Sign(IMechanism mechanism, IObjectHandle keyHandle, Stream inputStream, int bufferLength)
		{
			return Session.Sign(mechanism, keyHandle, inputStream, bufferLength);
		}

		public byte[] Sign(IMechanism mechanism, IObjectHandle keyHandle, string keyPin, Stream inputStream, int bufferLength)
		{
			return Session.Sign(mechanism, keyHandle, keyPin, inputStream, bufferLength);
		}

		public byte[] Sign(IMechanism mechanism, IObjectHandle keyHandle, byte[] keyPin, Stream inputStream, int bufferLength)
		{
			return Session.Sign(mechanism, keyHandle, keyPin, inputStream, bufferLength);
		}

		/// <summary>
		/// Sign-and-encrypt overloads follow the same pattern of byte or stream input, optional
		/// signing key PIN, and optional bufferLength as the plain Sign overloads.
		/// </summary>
		public void SignEncrypt(IMechanism signingMechanism, IObjectHandle signingKeyHandle, IMechanism encryptionMechanism, IObjectHandle encryptionKeyHandle, byte[] data, out byte[] signature, out byte[] encryptedData)
		{
			Session.SignEncrypt(signingMechanism, signingKeyHandle, encryptionMechanism, encryptionKeyHandle, data, out signature, out encryptedData);
		}

		public void SignEncrypt(IMechanism signingMechanism, IObjectHandle signingKeyHandle, string signingKeyPin, IMechanism encryptionMechanism, IObjectHandle encryptionKeyHandle, byte[] data, out byte[] signature, out byte[] encryptedData)
		{
			Session.SignEncrypt(signingMechanism, signingKeyHandle, signingKeyPin, encryptionMechanism, encryptionKeyHandle, data, out signature, out encryptedData);
		}

		public void SignEncrypt(IMechanism signingMechanism, IObjectHandle signingKeyHandle, byte[] signingKeyPin, IMechanism encryptionMechanism, IObjectHandle encryptionKeyHandle, byte[] data, out byte[] signature, out byte[] encryptedData)
		{
			Session.SignEncrypt(signingMechanism, signingKeyHandle, signingKeyPin, encryptionMechanism, encryptionKeyHandle, data, out signature, out encryptedData);
		}

		public byte[] SignEncrypt(IMechanism signingMechanism, IObjectHandle signingKeyHandle, IMechanism encryptionMechanism, IObjectHandle encryptionKeyHandle, Stream inputStream, Stream outputStream)
		{
			return Session.SignEncrypt(signingMechanism, signingKeyHandle, encryptionMechanism, encryptionKeyHandle, inputStream, outputStream);
		}

		public byte[] SignEncrypt(IMechanism signingMechanism, IObjectHandle signingKeyHandle, string signingKeyPin, IMechanism encryptionMechanism, IObjectHandle encryptionKeyHandle, Stream inputStream, Stream outputStream)
		{
			return Session.SignEncrypt(signingMechanism, signingKeyHandle, signingKeyPin, encryptionMechanism, encryptionKeyHandle, inputStream, outputStream);
		}

		public byte[] SignEncrypt(IMechanism signingMechanism, IObjectHandle signingKeyHandle, byte[] signingKeyPin, IMechanism encryptionMechanism, IObjectHandle encryptionKeyHandle, Stream inputStream, Stream outputStream)
		{
			return Session.SignEncrypt(signingMechanism, signingKeyHandle, signingKeyPin, encryptionMechanism, encryptionKeyHandle, inputStream, outputStream);
		}

		public byte[] SignEncrypt(IMechanism signingMechanism, IObjectHandle signingKeyHandle, IMechanism encryptionMechanism, IObjectHandle encryptionKeyHandle, Stream inputStream, Stream outputStream, int bufferLength)
		{
			return Session.SignEncrypt(signingMechanism, signingKeyHandle, encryptionMechanism, encryptionKeyHandle, inputStream, outputStream, bufferLength);
		}

		public byte[] SignEncrypt(IMechanism signingMechanism, IObjectHandle signingKeyHandle, string signingKeyPin, IMechanism encryptionMechanism, IObjectHandle encryptionKeyHandle, Stream inputStream, Stream outputStream, int bufferLength)
		{
			return Session.SignEncrypt(signingMechanism, signingKeyHandle, signingKeyPin, encryptionMechanism, encryptionKeyHandle, inputStream, outputStream, bufferLength);
		}

		public byte[] SignEncrypt(IMechanism signingMechanism, IObjectHandle signingKeyHandle, byte[] signingKeyPin, IMechanism encryptionMechanism, IObjectHandle encryptionKeyHandle, Stream inputStream, Stream outputStream, int bufferLength)
		{
			return Session.SignEncrypt(signingMechanism, signingKeyHandle, signingKeyPin, encryptionMechanism, encryptionKeyHandle, inputStream, outputStream, bufferLength);
		}

		/// <summary>
		/// These overloads produce a signature from which the data can be recovered, and they take
		/// the same optional key PIN as Sign.
		/// </summary>
		public byte[] SignRecover(IMechanism mechanism, IObjectHandle keyHandle, byte[] data)
		{
			return Session.SignRecover(mechanism, keyHandle, data);
		}

		public byte[] SignRecover(IMechanism mechanism, IObjectHandle keyHandle, string keyPin, byte[] data)
		{
			return Session.SignRecover(mechanism, keyHandle, keyPin, data);
		}

		public byte[] SignRecover(IMechanism mechanism, IObjectHandle keyHandle, byte[] keyPin, byte[] data)
		{
			return Session.SignRecover(mechanism, keyHandle, keyPin, data);
		}

		public IObjectHandle UnwrapKey(IMechanism mechanism, IObjectHandle unwrappingKeyHandle, byte[] wrappedKey, List<IObjectAttribute> attributes)
		{
			return Session.UnwrapKey(mechanism, unwrappingKeyHandle, wrappedKey, attributes);
		}

		/// <summary>
		/// Verification reports the outcome through isValid rather than by throwing, so callers
		/// must check it.
		/// </summary>
		public void Verify(IMechanism mechanism, IObjectHandle keyHandle, byte[] data, byte[] signature, out bool isValid)
		{
			Session.Verify(mechanism, keyHandle, data, signature, out isValid);
		}

		public void Verify(IMechanism mechanism, IObjectHandle keyHandle, Stream inputStream, byte[] signature, out bool isValid)
		{
			Session.Verify(mechanism, keyHandle, inputStream, signature, out isValid);
		}

		public void Verify(IMechanism mechanism, IObjectHandle keyHandle, Stream inputStream, byte[] signature, out bool isValid, int bufferLength)
		{
			Session.Verify(mechanism, keyHandle, inputStream, signature, out isValid, bufferLength);
		}

		/// <summary>
		/// Returns the recovered data together with the validity flag.
		/// </summary>
		public byte[] VerifyRecover(IMechanism mechanism, IObjectHandle keyHandle, byte[] signature, out bool isValid)
		{
			return Session.VerifyRecover(mechanism, keyHandle, signature, out isValid);
		}

		/// <summary>
		/// Returns the wrapped key as bytes. UnwrapKey is the reverse, turning those bytes back
		/// into a key object under the given attributes.
		/// </summary>
		public byte[] WrapKey(IMechanism mechanism, IObjectHandle wrappingKeyHandle, IObjectHandle keyHandle)
		{
			return Session.WrapKey(mechanism, wrappingKeyHandle, keyHandle);
		}
	}

}
