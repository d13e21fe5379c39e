/*
 * Wraps a Pkcs11Interop slot, forwarding standard slot calls unchanged and adding a three-step
 * token initialization through TokenLibrary. ExtendedInitTokenInit starts initialization and
 * returns a context holding a session. ExtendedInitPin and ExtendedInitTokenFinal then read that
 * session's id from the context, so they need the context the first step returned.
 */
using System.Collections.Generic;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using EnrollmentApp.Core.Pkcs.Interop.LowLevel;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel
{
	public class AppPkcsSlot : ISlot, IAppPkcsSlot
	{
		protected LowLevelPkcs11Library LowLevelLibrary { get; }
		protected TokenLibrary TokenLibrary { get; }
		protected Encoding TextEncoding { get; }

		public Pkcs11InteropFactories Factories => Slot.Factories;
		public ulong SlotId => Slot.SlotId;
		public ISlot Slot { get; }

		public AppPkcsSlot(ISlot slot, LowLevelPkcs11Library lowLevelLibrary, TokenLibrary tokenLibrary)
		{
			Slot = slot;
			LowLevelLibrary = lowLevelLibrary;
			TokenLibrary = tokenLibrary;
			TextEncoding = Encoding.UTF8;
		}

		public ExtendedInitializationContext ExtendedInitTokenInit(string soPin, string label, ulong retryCount)
		{
			byte[] soPinBuff = TextEncoding.GetBytes(soPin);
			byte[] labelBuff = TextEncoding.GetBytes(label);
			// Filled by the token call through ref. On failure the method throws first, so no
			// session is built from the initial 0.
			ulong sessionId = 0;

			CKR rv = TokenLibrary.ETC_InitTokenInit(SlotId, soPinBuff, retryCount, labelBuff, ref sessionId);
			if (rv != CKR.CKR_OK)
			{
				throw new Pkcs11Exception("ETC_InitTokenInit", rv);
			}

			// Built from the raw handle by the slot's own session factory.
			ISession session = Factories.SessionFactory.Create(Factories, LowLevelLibrary, sessionId);
			return new ExtendedInitializationContext()
			{
				Session = session
			};
		}

		public void ExtendedInitPin(ExtendedInitializationContext context, string pin, ulong retryCount)
		{
			byte[] pinBuff = TextEncoding.GetBytes(pin);
			// The PIN is UTF-8 encoded, and a null pin throws before the token call.
			CKR rv = TokenLibrary.ETC_InitPIN(context.Session.SessionId, pinBuff, retryCount, false);
			if (rv != CKR.CKR_OK)
			{
				throw new Pkcs11Exception("ETC_InitPIN", rv);
			}
		}

		public void ExtendedInitTokenFinal(ExtendedInitializationContext context)
		{
			// Completes initialization for the context's session. A failure code becomes a
			// Pkcs11Exception.
			CKR rv = TokenLibrary.ETC_InitTokenFinal(context.Session.SessionId);
			if (rv != CKR.CKR_OK)
			{
				throw new Pkcs11Exception("ETC_InitTokenFinal", rv);
			}
		}

		public void CloseAllSessions()
		{
			Slot.CloseAllSessions();
		}

		public void CloseSession(ISession session)
		{
			Slot.CloseSession(session);
		}

		public IMechanismInfo GetMechanismInfo(CKM mechanism)
		{
			return Slot.GetMechanismInfo(mechanism);
		}

		public List<CKM> GetMechanismList()
		{
			return Slot.GetMechanismList();
		}

		public ISlotInfo GetSlotInfo()
		{
			return Slot.GetSlotInfo();
		}

		public ITokenInfo GetTokenInfo()
		{
			return Slot.GetTokenInfo();
		}

		public void InitToken(string soPin, string label)
		{ 
			Slot.InitToken(soPin, label);
		}

		public void InitToken(byte[] soPin, byte[] label)
		{ 
			Slot.InitToken(soPin, label);
		}

		public ISession OpenSession(SessionType sessionType)
		{ 
			return Slot.OpenSession(sessionType);
		}
	}

}
