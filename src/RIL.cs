/*
 * Wraps a native radio interface library through RILPInvoke. Initialize opens a handle and
 * registers two callbacks, and the command wrappers pass that handle to the native call and return
 * its result. Results arrive later in RILResultCb, which takes the command id's handler out of
 * TransactionTable under the sync lock, runs it and then raises eventRILResult; GetCallList is
 * what adds entries to that table. Notifications go straight to eventRILNotify. The MarshalIn
 * helpers and GetRILCallInfo turn callback data pointers into managed structs, while
 * RILDevSpecToByteArray and StringToASCIIByteArray build the outgoing buffers.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace WMCSharp
{
	/// <summary>
	/// Holds one native handle, m_hRil, and the table of pending command ids, both per instance.
	/// The delegates, structs and helper classes nested below describe the data that passes to and
	/// from native code.
	/// </summary>
	public class RIL
	{
        #region Constants

        /// <summary>
        /// Command codes for ManageCalls, which passes them unchanged as dwCommand.
        /// </summary>
        public const uint RIL_CALLCMD_RELEASEHELD = 0x00000001;
        public const uint RIL_CALLCMD_RELEASEACTIVE_ACCEPTHELD = 0x00000002;
        public const uint RIL_CALLCMD_RELEASECALL = 0x00000003;
        public const uint RIL_CALLCMD_HOLDACTIVE_ACCEPTHELD = 0x00000004;
        public const uint RIL_CALLCMD_HOLDALLBUTONE = 0x00000005;
        public const uint RIL_CALLCMD_ADDHELDTOCONF = 0x00000006;
        public const uint RIL_CALLCMD_ADDHELDTOCONF_DISCONNECT = 0x00000007;
        public const uint RIL_CALLCMD_INVOKECCBS = 0x00000008;
        public const uint RIL_CALLCMD_RELEASEOFFERING = 0x00000009;
        public const uint RIL_CALLCMD_RELEASEPROCEEDING = 0x0000000A;
        public const uint RIL_CALLCMD_RELEASEALLCALLS = 0x0000000B;
        public const uint RIL_CALLCMD_RELEASEHELDCONFCALL = 0x0000000C;
        public const uint RIL_CALLCMD_ACCEPTOFFERINGCALL = 0x0000000D;
        public const uint RIL_CALLCMD_RELEASEWAITINGCALL = 0x0000000E;
        public const uint RIL_CALLCMD_ACCEPTWAITINGCALL = 0x0000000F;
        /// <summary>
        /// RIL_CALLCMD_MAX has the same value as the last command, 0x0F.
        /// </summary>
        public const uint RIL_CALLCMD_MAX = 0x0000000F;

        /// <summary>
        /// Class bits for the rilNotifyClasses argument of Initialize. RIL_NCLASS_ALL is
        /// 0x00FF0000, which covers the bits 0x00010000 to 0x00800000 but neither NDIS (0x40000000)
        /// nor DEVSPECIFIC (0x80000000).
        /// </summary>
        public const uint RIL_NCLASS_FUNCRESULT = 0x00000000;
        public const uint RIL_NCLASS_CALLCTRL = 0x00010000;
        public const uint RIL_NCLASS_MESSAGE = 0x00020000;
        public const uint RIL_NCLASS_NETWORK = 0x00040000;
        public const uint RIL_NCLASS_SUPSERVICE = 0x00080000;
        public const uint RIL_NCLASS_PHONEBOOK = 0x00100000;
        public const uint RIL_NCLASS_SIMTOOLKIT = 0x00200000;
        public const uint RIL_NCLASS_MISC = 0x00400000;
        public const uint RIL_NCLASS_RADIOSTATE = 0x00800000;
        public const uint RIL_NCLASS_NDIS = 0x40000000;
        public const uint RIL_NCLASS_DEVSPECIFIC = 0x80000000;
        public const uint RIL_NCLASS_ALL = 0x00FF0000;

        public const uint RIL_RESULT_OK = 0x00000001;

        /// <summary>
        /// Notification codes that arrive as dwCode in RILNotifyCb. The high word 0x0001 equals
        /// RIL_NCLASS_CALLCTRL, and the low word counts up from 1.
        /// </summary>
        public const uint RIL_NOTIFY_RING = 0x00010001;
        public const uint RIL_NOTIFY_CONNECT = 0x00010002;
        public const uint RIL_NOTIFY_DISCONNECT = 0x00010003;
        public const uint RIL_NOTIFY_DATASVCNEGOTIATED = 0x00010004;
        public const uint RIL_NOTIFY_CALLSTATECHANGED = 0x00010005;
        public const uint RIL_NOTIFY_EMERGENCYMODEENTERED = 0x00010006;
        public const uint RIL_NOTIFY_EMERGENCYMODEEXITED = 0x00010007;
        public const uint RIL_NOTIFY_EMERGENCYHANGUP = 0x00010008;
        public const uint RIL_NOTIFY_HSCSDPARAMSNEGOTIATED = 0x00010009;
        public const uint RIL_NOTIFY_DIAL = 0x0001000A;
        public const uint RIL_NOTIFY_CALLPROGRESSINFO = 0x0001000B;
        public const uint RIL_NOTIFY_CURRENTLINECHANGED = 0x0001000C;
        public const uint RIL_NOTIFY_GPRS_DISCONNECT = 0x0001000D;

        /// <summary>
        /// Call type values for the dwType argument of Dial. RIL_CALLTYPE_LAST equals the USSD
        /// value, 6.
        /// </summary>
        public const uint RIL_CALLTYPE_UNKNOWN = 0x00000000;
        public const uint RIL_CALLTYPE_VOICE = 0x00000001;
        public const uint RIL_CALLTYPE_DATA = 0x00000002;
        public const uint RIL_CALLTYPE_FAX = 0x00000003;
        public const uint RIL_CALLTYPE_PTT = 0x00000004;
        public const uint RIL_CALLTYPE_VT = 0x00000005;
        public const uint RIL_CALLTYPE_USSD = 0x00000006;
        public const uint RIL_CALLTYPE_LAST = 0x00000006;

        /// <summary>
        /// Command values for the dwCmd field that heads each dev-specific struct passed to
        /// DevSpecific.
        /// </summary>
        public const uint RIL_DEVSPECIFIC_GET_PIN_RETRY = 0x00020004;
        public const uint RIL_DEVSPECIFIC_IS_RUIM_ENABLED = 0x0020000C;
        public const uint RIL_DEVSPECIFIC_GET_SMS_STORAGE_CONFIG = 0x00800001;
        public const uint RIL_DEVSPECIFIC_SET_SMS_STORAGE_PHONE = 0x00800003;
        public const uint RIL_DEVSPECIFIC_SET_SMS_STORAGE_RUIM = 0x00800002;
        public const uint RIL_DEVSPECIFIC_SWITCHMODEMTOCDMAMODE = 0x00100001;
        public const uint RIL_DEVSPECIFIC_SWITCHMODEMTOGSMMODE = 0x00100002;

        /// <summary>
        /// Option bits for Dial. RIL_DIALOPT_ALL, 0x7, is the OR of the three options 0x1, 0x2 and
        /// 0x4.
        /// </summary>
        public const uint RIL_DIALOPT_NONE = 0x00000000;
        public const uint RIL_DIALOPT_RESTRICTID = 0x00000001;
        public const uint RIL_DIALOPT_PRESENTID = 0x00000002;
        public const uint RIL_DIALOPT_CLOSEDGROUP = 0x00000004;
        public const uint RIL_DIALOPT_ALL = 0x00000007;

        /// <summary>
        /// Values for SetRoamingMode, which are also read back through RILROAMINGMODE_IN_OUT.
        /// </summary>
        public const uint RIL_ROAMMODE_HOMEONLY = 0x00000001;
        public const uint RIL_ROAMMODE_AUTOMATICA = 0x00000002;
        public const uint RIL_ROAMMODE_AUTOMATICB = 0x00000003;

        /// <summary>
        /// Each type is a distinct bit. GetPositionInfoType returns one of them, and the caller
        /// uses it to pick the GSM, UMTS or CDMA reader.
        /// </summary>
        public const uint RIL_POSITIONTYPE_GSM = 0x00000001;
        public const uint RIL_POSITIONTYPE_UMTS = 0x00000002;
        public const uint RIL_POSITIONTYPE_CDMA = 0x00000004;

        public const uint RIL_CALLPRIVACY_STANDARD = 0x00000001;
        public const uint RIL_CALLPRIVACY_ENHANCED = 0x00000002;

        public const uint RIL_LOCKFACILITY_SIM = 0x00000004;

        /// <summary>
        /// Values for the locking calls. They pair with RIL_LOCKFACILITY_SIM for dwFacility and
        /// with the password types for dwPasswordType.
        /// </summary>
        public const uint RIL_LOCKINGSTATUS_DISABLED = 0x00000001;
        public const uint RIL_LOCKINGSTATUS_ENABLED = 0x00000002;

        public const uint RIL_LOCKEDSTATE_READY = 0x00000001;
        public const uint RIL_LOCKEDSTATE_SIM_PIN = 0x00000002;
        public const uint RIL_LOCKEDSTATE_SIM_PUK = 0x00000003;

        public const uint RIL_PARAM_PIN_RETRY_FACILITY = 0x00000001;

        public const uint RIL_PASSWORDTYPE_PIN = 0x00000001;
        public const uint RIL_PASSWORDTYPE_PUK = 0x00000002;

        /// <summary>
        /// The two ready-state values are single bits, 0x2 and 0x8.
        /// </summary>
        public const uint RIL_READYSTATE_SIM = 0x00000002;
        public const uint RIL_READYSTATE_UNLOCKED = 0x00000008;

        /// <summary>
        /// Size of the three-uint header (dwCmd, cbSize, lpData) that starts every dev-specific
        /// buffer. RILDevSpecToByteArray points lpData this many bytes past the buffer start.
        /// </summary>
        public const uint RILDEVSPEC_SIZE = 12;

        /// <summary>
        /// 64 = 12 header bytes + 5 uints (20 bytes) + the 32-byte array, matching
        /// RILDEVSPECGETPINRETRY_OUT.
        /// </summary>
        public const uint RILDEVSPECGETPINRETRY_OUT_SIZE = 64;
        /// <summary>
        /// 12 bytes, the header alone, matching RILDEVSPECGETRUIMSTATUS.
        /// </summary>
        public const uint RILDEVSPECGETRUIMSTATUS_OUT_SIZE = 12;
        /// <summary>
        /// 20 bytes, while RILDEVSPECIFICGETSMSSTORAGECONFIG is only 12. RILDevSpecToByteArray
        /// therefore copies 12 bytes and leaves the last 8 zero.
        /// </summary>
        public const uint RILDEVSPECIFICGETSMSSTORAGECONFIG_OUT_SIZE = 20;

        #endregion

        #region Members

		/// <summary>
		/// The delegates are held in fields so they stay reachable while native code holds their
		/// function pointers. If the garbage collector freed them, a later callback would jump into
		/// freed memory.
		/// </summary>
		private RILRESULTCALLBACK rilResCb = null;
		private RILNOTIFYCALLBACK rilNotCb = null;
		
		/// <summary>
		/// Maps a command id (a boxed int) to the TransactionClass that handles its result. It is
		/// read and written only under the sync lock.
		/// </summary>
		private System.Collections.Hashtable TransactionTable =	new System.Collections.Hashtable();		

		/// <summary>
		/// IntPtr.Zero means no open handle. Initialize and Deinitialize both test for it.
		/// </summary>
		IntPtr m_hRil;
		private System.Object sync = new Object();

        #endregion

        public RIL()
        {
            m_hRil = IntPtr.Zero;
        }

        /// <summary>
        /// Returns 0 without a native call when a handle is already open, so the callbacks from the
        /// first call stay in place. Otherwise it returns the native result, and m_hRil is filled
        /// through the out parameter.
        /// </summary>
        public int Initialize(uint rilNotifyClasses)
        {
            if (m_hRil != IntPtr.Zero)
            {
                // Already initialized - don't re-init
                return 0;

            }

            int hr = 0;
            uint dwAsync = 0;

            // The callbacks are bound to this instance, so results and notifications reach this
            // object's table and events.
            rilResCb = new RILRESULTCALLBACK(this.RILResultCb);
            rilNotCb = new RILNOTIFYCALLBACK(this.RILNotifyCb);

            try
            {
                hr = RILPInvoke.RIL_Initialize(1, rilResCb, rilNotCb,
                                rilNotifyClasses, dwAsync, out m_hRil);
            }
            catch (System.NotSupportedException)
            {
                // A NotSupportedException from the native call becomes -1, a negative result like
                // other failures.
                hr = -1;
            }

            return hr;
        }

        /// <summary>
        /// Returns -1 when there is no handle. Otherwise it returns the native result, and on
        /// success clears the handle so that Initialize can open a new one.
        /// </summary>
        public int Deinitialize()
        {
            int hr;

            if (m_hRil == IntPtr.Zero)
            {
                return -1;
            }

            hr = RILPInvoke.RIL_Deinitialize(m_hRil);

            // When the native call fails, the handle is kept, so a second Deinitialize tries again
            // with the same handle.
            if (hr >= 0)
            {
                m_hRil = IntPtr.Zero;
            }

            return hr;
        }

        public int ChangeLockingPassword(uint dwFacility, uint dwPasswordType, String OldPassword, String NewPassword)
        {
            // Both passwords go out as zero-terminated ASCII. A null password throws inside
            // StringToASCIIByteArray before any native call.
            return RILPInvoke.RIL_ChangeLockingPassword(m_hRil, dwFacility, dwPasswordType, StringToASCIIByteArray(OldPassword), StringToASCIIByteArray(NewPassword));
        }

        public int Dial(String sAddress, uint dwType, uint dwOptions)
        {
            return RILPInvoke.RIL_Dial(m_hRil, sAddress, dwType, dwOptions);
        }

        public int DevSpecific(Object DevSpecObj, uint dwSize)
        {
            int hr;
            DebugWriteLine("DevSpecific");

            // The major OS version picks the native overload. Version 7 and later pass three extra
            // zero arguments and 5000; earlier versions pass only the buffer and its size.
            if (WMPInvoke.GetVersion().dwMajorVersion >= 7)
            {
                DebugWriteLine("WM 7");
                hr = RILPInvoke.RIL_DevSpecific(m_hRil, RILDevSpecToByteArray(DevSpecObj, dwSize), dwSize, 0, 0, 0, 5000);
            }
            else
            {
                DebugWriteLine("WM 6");
                DebugWriteLine("dwSize = " + dwSize.ToString());
                // DevSpecObj.ToString() runs on this path even though DebugWriteLine writes
                // nothing, so a null DevSpecObj throws here.
                DebugWriteLine("DevSpecObj = " + DevSpecObj.ToString());
                hr = RILPInvoke.RIL_DevSpecific(m_hRil, RILDevSpecToByteArray(DevSpecObj, dwSize), dwSize);
            }

            return hr;
        }

        /// <summary>
        /// The id returned by RIL_GetCallList keys the pending transaction, and RILResultCb uses it
        /// to find the handler, which is removed when its result arrives. A failed call gets no id
        /// and adds nothing.
        /// </summary>
        public int GetCallList(GetCallListCbType gclCbType)
        {
            int hr = 0;

            // The native call and the Add both run inside the lock. If the result arrives on
            // another thread, RILResultCb waits at the same lock and cannot look up this id before
            // it is added.
            lock (sync)
            {

                hr = RILPInvoke.RIL_GetCallList(m_hRil);
                GetCallListCbClass gclc = new GetCallListCbClass(gclCbType);
                if (hr > 0)
                {
                    // Hashtable.Add throws ArgumentException if this id is still in the table from
                    // an earlier request.
                    TransactionTable.Add(hr, gclc);
                }

            }

            return hr;
        }

        public int GetEquipmentState()
        {
            // On version 7 and later the native overload takes an extra pointer argument, passed
            // as IntPtr.Zero.
            if (WMPInvoke.GetVersion().dwMajorVersion >= 7)
            {
                return RILPInvoke.RIL_GetEquipmentState(m_hRil, IntPtr.Zero);
            }
            else
            {
                return RILPInvoke.RIL_GetEquipmentState(m_hRil);
            }
        }

        public int GetLockingStatus(uint dwFacility, uint dwPasswordPtr)
        {
            return RILPInvoke.RIL_GetLockingStatus(m_hRil, dwFacility, dwPasswordPtr);
        }

        public int GetPhoneLockedState()
        {
            return RILPInvoke.RIL_GetPhoneLockedState(m_hRil);
        }

        public int GetPreferredPrivacyMode()
        {
            return RILPInvoke.RIL_GetPreferredPrivacyMode(m_hRil);
        }

        public int GetRoamingMode()
        {
            return RILPInvoke.RIL_GetRoamingMode(m_hRil);
        }

        public int GetPositionInfo()
        {
            return RILPInvoke.RIL_GetPositionInfo(m_hRil);
        }

        public int Hangup()
        {
            return RILPInvoke.RIL_Hangup(m_hRil);
        }

        /// <summary>
        /// Returns -1 without a native call on a zero handle. The other command wrappers pass
        /// m_hRil unchecked.
        /// </summary>
        public int ManageCalls(uint dwCommand, uint dwID)
        {
            if (m_hRil == IntPtr.Zero)
            {
                return -1;
            }
            return RILPInvoke.RIL_ManageCalls(m_hRil, dwCommand, dwID);
        }

        public int SetLockingStatus(uint dwFacility, String Password, uint dwStatus)
        {
            return RILPInvoke.RIL_SetLockingStatus(m_hRil, dwFacility, StringToASCIIByteArray(Password), dwStatus);
        }

        public int SetPreferredPrivacyMode(uint dwPreferredPrivacyMode)
        {
            return RILPInvoke.RIL_SetPreferredPrivacyMode(m_hRil, dwPreferredPrivacyMode);
        }

        public int SetRoamingMode(uint dwRoamingMode)
        {
            return RILPInvoke.RIL_SetRoamingMode(m_hRil, dwRoamingMode);
        }

        public int StartDTMF(char digit)
        {
            return RILPInvoke.RIL_StartDTMF(m_hRil, digit);
        }

        public int StopDTMF(char digit)
        {
            return RILPInvoke.RIL_StopDTMF(m_hRil, digit);
        }

        /// <summary>
        /// The PUK and the new PIN both go out as zero-terminated ASCII byte arrays.
        /// </summary>
        public int UnlockPhone(String PUKPassword, String PIN1Password)
        {
            return RILPInvoke.RIL_UnlockPhone(m_hRil, StringToASCIIByteArray(PUKPassword), StringToASCIIByteArray(PIN1Password));
        }


        /// Handlers ///

		private void RILResultCb(uint dwCode, int hrCmdID, IntPtr lpData, uint cbData, uint dwParam)
		{
			DebugWriteLine( "RILResultCb Enter" );

			TransactionClass tranC = null;

			// Looking up and removing the entry under one lock means at most one result runs a
			// given id's handler. A missing key yields null from the indexer, and Remove then does
			// nothing.
			lock( sync )
			{
				// The key is looked up as a boxed int, the same type GetCallList adds. A key of
				// another numeric type would not compare equal.
				tranC = (TransactionClass)TransactionTable[ hrCmdID ];
				TransactionTable.Remove( hrCmdID );
			}

			// The handler and the event run outside the lock, so a slow handler does not block
			// GetCallList on other threads.
			if( tranC != null )
			{
				tranC.DemarshalAndCb( this, dwCode, hrCmdID, lpData, cbData, dwParam );
			}
			else
			{
				DebugWriteLine( "Callback function not found" );
			}

			// The event fires for every result, after the matching handler if one exists, whether
			// or not an entry was found.
			if( eventRILResult != null )
			{
				DebugWriteLine( "Calling eventRILResult" );
				eventRILResult( this, dwCode, hrCmdID, lpData, cbData, dwParam );
			}

			DebugWriteLine( "RILResultCb Exit" );
		}


		private void RILNotifyCb(uint dwCode, IntPtr lpData, uint cbData, uint dwParam)
		{
			DebugWriteLine( "RILNotifyCb Enter" );

			// Every notification that reaches this callback is forwarded unfiltered. Subscribers
			// tell them apart by dwCode.
			if( eventRILNotify != null )
			{
				DebugWriteLine( "RILNotifyCb Fire Event eventRILNotify" );
				eventRILNotify( this, dwCode, lpData, cbData, dwParam );
			}

			DebugWriteLine( "RILNotifyCb Exit" );
		}


        public event RILResultHandler eventRILResult;


        public event RILNotifyHandler eventRILNotify;


        /// <summary>
        /// Callers still build their message strings and evaluate the arguments, even though
        /// nothing is written.
        /// </summary>
        public void DebugWriteLine(string strDebugMessage)
        {
            // Deliberately don't display anything. Trace logging should be performed
            // at a diffrerent level to the rest of RIL logging.
            lock (this)
            {
            }
        }


        /// <summary>
        /// Splits a native buffer into 1072-byte call records. cbData 2144 gives 2 records; cbData
        /// 1000 gives 0 and an empty array. Trailing bytes short of a whole record are ignored.
        /// </summary>
        public RILCALLINFO[] GetRILCallInfo(System.IntPtr lpRILCallInfoArr, uint cbData)
        {
            RILCALLINFO[] ril_call_infoArray = null;
            UInt32 nNumCallInfoRecs = cbData / 1072;
            Int64 destRILCallInfo = 0;

            DebugWriteLine("GetRILCallInfo nNumCallInfoRecs:" + nNumCallInfoRecs.ToString());

            ril_call_infoArray = new RILCALLINFO[nNumCallInfoRecs];

            DebugWriteLine("GetRILCallInfo 1 nNumCallInfoRecs:" + nNumCallInfoRecs.ToString());

            int runner;
            DebugWriteLine("GetRILCallInfo 2 nNumCallInfoRecs:" + nNumCallInfoRecs.ToString());

            DebugWriteLine("GetRILCallInfo 3 nNumCallInfoRecs:" + nNumCallInfoRecs.ToString());

            for (runner = 0; runner < nNumCallInfoRecs; runner++)
            {
                DebugWriteLine("GetRILCallInfo 4 nNumCallInfoRecs:" + nNumCallInfoRecs.ToString());

                try
                {
                    Int64 srcRILCallInfo = 0;

                    // Record i starts at lpRILCallInfoArr + i * 1072. The arithmetic is done on
                    // Int64, so the address is not cut to 32 bits before the IntPtr is built.
                    srcRILCallInfo = lpRILCallInfoArr.ToInt64() + runner * 1072;
                    IntPtr srcRILCallInfoPtr = new IntPtr(srcRILCallInfo);

                    RILCALLINFO rilci;

                    // PtrToStructure reads the record as RILCALLINFO, a 1072-byte layout, and
                    // fills its three declared fields from the first 12 bytes.
                    rilci = (RILCALLINFO)Marshal.PtrToStructure(srcRILCallInfoPtr, typeof(RILCALLINFO));
                    DebugWriteLine("GetRILCallInfo destRILCallInfo start:" + destRILCallInfo.ToString() + "  CallId:" + rilci.dwID.ToString());
                    ril_call_infoArray[runner] = rilci;

                    destRILCallInfo = destRILCallInfo + 1072;

                }

                catch (Exception e1)
                {
                    DebugWriteLine("GetRILCallInfo Exception:" + e1.ToString());
                    // Stops at the first failed read. The array keeps its full length, and entries
                    // from this index on stay default, with every field zero.
                    break;
                }

            }

            return ril_call_infoArray;
        }


        /// <summary>
        /// Builds the buffer passed to RIL_DevSpecific. The first RILDEVSPEC_SIZE (12) bytes are
        /// the header dwCmd, cbSize, lpData, each a uint. The payload follows the header. dwSize
        /// must cover the header plus the payload. At most the size of obj is copied out of it,
        /// and any bytes past that stay zero. The buffer is allocated pinned, so the lpData
        /// address written into it stays valid when it is passed to native code.
        /// </summary>
        public unsafe Byte[] RILDevSpecToByteArray(Object obj, uint dwSize)
        {
            // The array is allocated on the pinned heap, so its address cannot move after the
            // handle below is freed.
            Byte[] DevSpecObjBytes = GC.AllocateArray<Byte>((int)dwSize, true);

            GCHandle devSpecBytesHandle = GCHandle.Alloc(DevSpecObjBytes, GCHandleType.Pinned);
            // Pinning needs blittable content, which a boxed struct of uint and fixed byte fields
            // satisfies. For a boxed struct, AddrOfPinnedObject returns the address of the
            // struct's fields.
            GCHandle devSpecStructHandle = GCHandle.Alloc(obj, GCHandleType.Pinned);

            IntPtr devSpecBytesPtr = devSpecBytesHandle.AddrOfPinnedObject();

            // Points at byte offset 8, the third header uint (lpData).
            uint* plpData = (uint*)(devSpecBytesPtr + 8);

            IntPtr devSpecStructPtr = devSpecStructHandle.AddrOfPinnedObject();

            // Copies the managed struct's bytes to the start of the buffer, so this must run before
            // lpData is patched.
            Marshal.Copy(devSpecStructPtr, DevSpecObjBytes, 0, Math.Min((int)dwSize, Marshal.SizeOf(obj)));

            // Point lpData at the payload that follows the header
            *plpData = (uint)devSpecBytesPtr.ToInt64() + RILDEVSPEC_SIZE;

            devSpecBytesHandle.Free();
            devSpecStructHandle.Free();

            return DevSpecObjBytes;
        }

        /// Marshal Out ///

        public byte[] StringToASCIIByteArray(String SrcStr)
        {

            // ASCIIEncoding writes '?' for characters outside ASCII. "1234" becomes the 5 bytes
            // 0x31 0x32 0x33 0x34 0x00.
            ASCIIEncoding encoding = new ASCIIEncoding();

            // One extra byte holds the zero terminator. A null SrcStr throws
            // NullReferenceException at SrcStr.Length.
            Byte[] AsciiBytes = new Byte[SrcStr.Length + 1];
            encoding.GetBytes(SrcStr, 0, SrcStr.Length, AsciiBytes, 0);

            AsciiBytes[SrcStr.Length] = 0;

            return AsciiBytes;
        }

        /// Marshal In ///


        public RILDEVSPECGETPINRETRY_IN MarshalInDevSpecGetPinRetryIn(IntPtr lpData)
        {
            // Like each MarshalIn helper below, this copies a struct's size in bytes from lpData,
            // so the callback data must be at least that long.
            RILDEVSPECGETPINRETRY_IN devspecIn;
            devspecIn = (RILDEVSPECGETPINRETRY_IN)Marshal.PtrToStructure(lpData, typeof(RILDEVSPECGETPINRETRY_IN));
            return devspecIn;
        }


        /// <summary>
        /// Reads five uints (20 bytes), from cbSize through dwReadyState.
        /// </summary>
        public RILEQUIPMENTSTATE_IN MarshalInGetEquipmentStateIn(IntPtr lpData)
        {
            RILEQUIPMENTSTATE_IN equipmentinfoIn;
            equipmentinfoIn = (RILEQUIPMENTSTATE_IN)Marshal.PtrToStructure(lpData, typeof(RILEQUIPMENTSTATE_IN));
            return equipmentinfoIn;
        }


        public RILLOCKINGSTATUS_IN MarshalInGetLockingStatusIn(IntPtr lpData)
        {
            RILLOCKINGSTATUS_IN LockingStatusIn;
            LockingStatusIn = (RILLOCKINGSTATUS_IN)Marshal.PtrToStructure(lpData, typeof(RILLOCKINGSTATUS_IN));
            return LockingStatusIn;
        }


        public RILPHONELOCKEDSTATE_IN MarshalInGetPhoneLockedStateIn(IntPtr lpData)
        {
            RILPHONELOCKEDSTATE_IN phonelockedstateIn;
            phonelockedstateIn = (RILPHONELOCKEDSTATE_IN)Marshal.PtrToStructure(lpData, typeof(RILPHONELOCKEDSTATE_IN));
            return phonelockedstateIn;
        }


        public RILPREFERREDPRIVACYMODE_IN_OUT MarshalInGetPreferredPrivacyModeIn(IntPtr lpData)
        {
            RILPREFERREDPRIVACYMODE_IN_OUT privacymodeIn;
            privacymodeIn = (RILPREFERREDPRIVACYMODE_IN_OUT)Marshal.PtrToStructure(lpData, typeof(RILPREFERREDPRIVACYMODE_IN_OUT));
            return privacymodeIn;
        }


        public RILROAMINGMODE_IN_OUT MarshalInGetRoamingModeIn(IntPtr lpData)
        {
            RILROAMINGMODE_IN_OUT roammodeIn;
            roammodeIn = (RILROAMINGMODE_IN_OUT)Marshal.PtrToStructure(lpData, typeof(RILROAMINGMODE_IN_OUT));
            return roammodeIn;
        }


        /// <summary>
        /// Reads the uint at byte offset 8. In each RILPOSITIONINFO*_IN struct that offset is
        /// dwType, after cbSize and dwParams. Compare it with RIL_POSITIONTYPE_* to pick which
        /// MarshalIn reader to call.
        /// </summary>
        public uint GetPositionInfoType(IntPtr lpData)
        {
            IntPtr lpDestDataPtr = new IntPtr(lpData.ToInt64() + 8);
            return (uint)Marshal.ReadInt32(lpDestDataPtr);
        }


        /// <summary>
        /// The GSM layout is 16 uints, 64 bytes.
        /// </summary>
        public RILPOSITIONINFOGSM_IN MarshalInGetPositionInfoGsmIn(IntPtr lpData)
        {
            RILPOSITIONINFOGSM_IN positioninfogsmIn;
            positioninfogsmIn = (RILPOSITIONINFOGSM_IN)Marshal.PtrToStructure(lpData, typeof(RILPOSITIONINFOGSM_IN));
            return positioninfogsmIn;
        }


        /// <summary>
        /// The UMTS layout is 14 uints, 56 bytes.
        /// </summary>
        public RILPOSITIONINFOUMTS_IN MarshalInGetPositionInfoUmtsIn(IntPtr lpData)
        {
            RILPOSITIONINFOUMTS_IN positioninfoumtsIn;
            positioninfoumtsIn = (RILPOSITIONINFOUMTS_IN)Marshal.PtrToStructure(lpData, typeof(RILPOSITIONINFOUMTS_IN));
            return positioninfoumtsIn;
        }


        /// <summary>
        /// The CDMA layout is 15 uints, 60 bytes.
        /// </summary>
        public RILPOSITIONINFOCDMA_IN MarshalInGetPositionInfoCdmaIn(IntPtr lpData)
        {
            RILPOSITIONINFOCDMA_IN positioninfocdmaIn;
            positioninfocdmaIn = (RILPOSITIONINFOCDMA_IN)Marshal.PtrToStructure(lpData, typeof(RILPOSITIONINFOCDMA_IN));
            return positioninfocdmaIn;
        }


        public RILRUIMIENABLESTATUS_IN MarshalInGetRuimEnableStatus(IntPtr lpData)
        {
            RILRUIMIENABLESTATUS_IN ruimstatusIn;
            ruimstatusIn = (RILRUIMIENABLESTATUS_IN)Marshal.PtrToStructure(lpData, typeof(RILRUIMIENABLESTATUS_IN));
            return ruimstatusIn;
        }


        /// <summary>
        /// Reads two uints, 8 bytes.
        /// </summary>
        public CDMASMSCONFIG MarshalCDMASmsConfig(IntPtr lpData)
        {
            CDMASMSCONFIG cdmaSmsConfig;
            cdmaSmsConfig = (CDMASMSCONFIG)Marshal.PtrToStructure(lpData, typeof(CDMASMSCONFIG));
            return cdmaSmsConfig;
        }


        #region Class Definitions

        /// <summary>
        /// Base type for entries in TransactionTable. The default DemarshalAndCb does nothing, so a
        /// subclass that does not override it ignores its result.
        /// </summary>
        public abstract class TransactionClass
        {
            public virtual void DemarshalAndCb(Object sender, uint dwCode, int hrCmdID, IntPtr lpData, uint cbData, uint dwParam) { }
        }

        /// <summary>
        /// Turns a call-list result into a RILCALLINFO array and passes it to the callback given to
        /// GetCallList.
        /// </summary>
        public class GetCallListCbClass : TransactionClass
        {
            public GetCallListCbClass(GetCallListCbType CbType)
            {
                // Each pending call list keeps its own callback. The static GetCallListCb holds the
                // last one constructed.
                GetCallListCb = CbType;
                m_GetCallListCb = CbType;
            }

            /// <summary>
            /// The per-request callback that DemarshalAndCb invokes.
            /// </summary>
            private GetCallListCbType m_GetCallListCb;

            /// <summary>
            /// Casts sender to RIL, which holds because RILResultCb passes this. dwCode and dwParam
            /// reach the callback unchanged.
            /// </summary>
            public override void DemarshalAndCb(Object sender, uint dwCode, int hrCmdID, IntPtr lpData, uint cbData, uint dwParam)
            {
                RILCALLINFO[] call_info;
                call_info = ((RIL)sender).GetRILCallInfo(lpData, cbData);
                m_GetCallListCb(dwCode, call_info, dwParam);
            }
        }

        /// <summary>
        /// Two uints, 8 bytes, read by MarshalCDMASmsConfig.
        /// </summary>
        public struct CDMASMSCONFIG
        {
            public uint RouteType;
            public uint StoreType;
        }

        public delegate void GetCallListCbType(uint dwCode, RILCALLINFO[] m, uint dwParam);

        /// <summary>
        /// Overwritten by each new GetCallListCbClass and not read by DemarshalAndCb.
        /// </summary>
        public static GetCallListCbType GetCallListCb;

        public delegate RILCALLINFO[] GetCallListDemarshallerType(IntPtr lpData, uint cbData);

        public static GetCallListDemarshallerType GetCallListDem;

        /// <summary>
        /// One native call record, 1072 bytes. Only the header and dwID are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 1072)]
        public struct RILCALLINFO
        {
            public uint cbSize;
            public uint dwParams;
            public uint dwID;
        }

        /// <summary>
        /// Two retry counts read from callback data by MarshalInDevSpecGetPinRetryIn.
        /// </summary>
        public struct RILDEVSPECGETPINRETRY_IN
        {
            public uint dwNumRetries;
            public uint dwNumUnblockRetries;
        }

        /// <summary>
        /// A 64-byte request buffer: the 12-byte header, five uints, then a 32-byte fixed array,
        /// which needs an unsafe context. RILDevSpecToByteArray sets lpData to the address of
        /// dataCbSize at offset 12.
        /// </summary>
        public unsafe struct RILDEVSPECGETPINRETRY_OUT
        {
            public uint dwCmd;
            public uint cbSize;
            public uint lpData;

            public uint dataCbSize;
            public uint dataDwCmd;
            public uint dataDwFacility;
            public uint dataCardAppDwAppType;
            public uint dataCardAppLen;
            public fixed Byte dataCardAppAidInfoAid[32];
        }

        /// <summary>
        /// Header alone, 12 bytes. Built with RILDEVSPECGETRUIMSTATUS_OUT_SIZE, the lpData written
        /// into it equals the buffer end.
        /// </summary>
        public struct RILDEVSPECGETRUIMSTATUS
        {
            public uint dwCmd;
            public uint cbSize;
            public uint lpData;
        }

        /// <summary>
        /// The bare 12-byte header that the other dev-specific structs repeat.
        /// </summary>
        public struct RILDEVSPECIFIC
        {
            public uint dwCmd;
            public uint cbSize;
            public uint lpData;
        }

        /// <summary>
        /// 12 bytes, though its request size is 20. The 8 bytes past the header stay zero.
        /// </summary>
        public struct RILDEVSPECIFICGETSMSSTORAGECONFIG
        {
            public uint dwCmd;
            public uint cbSize;
            public uint lpData;
        }

        public struct RILDEVSPECIFICSETSMSSTORAGECRUIM
        {
            public uint dwCmd;
            public uint cbSize;
            public uint lpData;
        }

        public struct RILDEVSPECIFICSETSMSSTORAGEPHONE
        {
            public uint dwCmd;
            public uint cbSize;
            public uint lpData;
        }

        /// <summary>
        /// Five uints. dwReadyState is the field the ready-state constants have the form of.
        /// </summary>
        public struct RILEQUIPMENTSTATE_IN
        {
            public uint cbSize;
            public uint dwParams;
            public uint dwRadioSupport;
            public uint dwEqState;
            public uint dwReadyState;
        }

        public struct RILLOCKINGSTATUS_IN
        {
            public uint dwLockingStatus;
        }

        /// <summary>
        /// Signature of eventRILNotify. lpData points into native memory and is only read by the
        /// MarshalIn helpers.
        /// </summary>
        public delegate void RILNotifyHandler(Object ril, uint dwCode, IntPtr lpData, uint cbData, uint dwParam);

        public struct RILPHONELOCKEDSTATE_IN
        {
            public uint dwPhoneLockedState;
        }

        /// <summary>
        /// Every field is a uint, so offsets step by 4 bytes. dwType at offset 8 is the field
        /// GetPositionInfoType reads.
        /// </summary>
        public struct RILPOSITIONINFOCDMA_IN
        {
            public uint cbSize;
            public uint dwParams;
            public uint dwType;
            public uint wYear;
            public uint wMonth;
            public uint wDayOfWeek;
            public uint wDay;
            public uint dwNID;
            public uint dwSID;
            public uint dwCdmaBaseStationID;
            public uint dwBaseLat;
            public uint dwBaseLong;
            public uint dwRefPN;
            public uint dwWeekNumber;
            public uint dwSeconds;
        }

        public struct RILPOSITIONINFOGSM_IN
        {
            public uint cbSize;
            public uint dwParams;
            public uint dwType;
            public uint wYear;
            public uint wMonth;
            public uint wDayOfWeek;
            public uint wDay;
            public uint dwMobileCountryCode;
            public uint dwMobileNetworkCode;
            public uint dwLocationAreaCode;
            public uint dwCellID;
            public uint dwTimingAdvance;
            public uint dwCntNMR;
            public uint dwARFCN;
            public uint dwBaseStationID;
            public uint dwRxQuality;
        }

        public struct RILPOSITIONINFOUMTS_IN
        {
            public uint cbSize;
            public uint dwParams;
            public uint dwType;
            public uint wYear;
            public uint wMonth;
            public uint wDayOfWeek;
            public uint wDay;
            public uint dwMobileCountryCode;
            public uint dwMobileNetworkCode;
            public uint dwCellID;
            public uint dwFrequencyInfoUL;
            public uint dwFrequencyInfoDL;
            public uint dwFrequencyInfoNT;
            public uint dwPrimaryScramblingCode;
        }

        /// <summary>
        /// Combined layout holding the GSM, UMTS and CDMA fields plus time fields. Its first three
        /// fields match the single-type structs.
        /// </summary>
        public struct RILPOSITIONINFO_IN
        {
            public uint cbSize;
            public uint dwParams;
            public uint dwType;
            public uint wYear;
            public uint wMonth;
            public uint wDayOfWeek;
            public uint wDay;
            public uint wHour;
            public uint wMinute;
            public uint wSecond;
            public uint wMilliseconds;
            public uint dwMobileCountryCode;
            public uint dwMobileNetworkCode;
            public uint dwLocationAreaCode;
            public uint dwCellID;
            public uint dwTimingAdvance;
            public uint dwCntNMR;
            public uint dwARFCN;
            public uint dwBaseStationID;
            public uint dwRxQuality;
            public uint dwFrequencyInfoUL;
            public uint dwFrequencyInfoDL;
            public uint dwFrequencyInfoNT;
            public uint dwPrimaryScramblingCode;
            public uint dwNID;
            public uint dwSID;
            public uint dwCdmaBaseStationID;
            public uint dwBaseLat;
            public uint dwBaseLong;
            public uint dwRefPN;
            public uint dwWeekNumber;
            public uint dwSeconds;
        }

        /// <summary>
        /// One uint, used both for reading and for setting the privacy mode.
        /// </summary>
        public struct RILPREFERREDPRIVACYMODE_IN_OUT
        {
            public uint dwPreferredPrivacyMode;
        }

        public struct RILROAMINGMODE_IN_OUT
        {
            public uint dwRoamingMode;
        }

        /// <summary>
        /// One uint, read by MarshalInGetRuimEnableStatus.
        /// </summary>
        public struct RILRUIMIENABLESTATUS_IN
        {
            public uint dwRuimEnableStatus;
        }

        /// <summary>
        /// Signature of eventRILResult. hrCmdID is the id the native command call returned.
        /// </summary>
        public delegate void RILResultHandler(Object ril, uint dwCode, int hrCmdID, IntPtr lpData, uint cbData, uint dwParam);

        #endregion
    }
}
