/*
 * Drives RIL end to end against the native library and checks each command's result. Phone wraps
 * one RIL. Its result handler copies each result's data into unmanaged memory and files it by
 * command id under a lock. Result blocks on that lock with Monitor.Wait until the id appears, so a
 * test can issue a command and then wait for that command alone. Ok and Refused check the result
 * code on top of that, and Dispose closes the handle and frees the copies. RILTests builds a fresh
 * Phone for each test through its field initializer and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// The stand-ins' device state is one per process, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WMCSharp.Tests
{
    /// <summary>
    /// A RIL opened on the stand-ins, keeping each result's code and a copy of its data, and each
    /// notification's code, as they arrive.
    /// </summary>
    public class Phone : IDisposable
    {
        public readonly RIL ril = new RIL();
        public readonly List<uint> notifications = new List<uint>();
        /// <summary>
        /// Maps each command id to its result code and to this class's own unmanaged copy of the
        /// result data. The copies are freed only in Dispose.
        /// </summary>
        private readonly Dictionary<int, KeyValuePair<uint, IntPtr>> results = new Dictionary<int, KeyValuePair<uint, IntPtr>>();

        public Phone(uint rilNotifyClasses)
        {
            ril.eventRILResult += delegate(Object sender, uint dwCode, int hrCmdID, IntPtr lpData, uint cbData, uint dwParam)
            {
                byte[] data = new byte[cbData];
                // Allocates one byte more than the data, so an empty result still gets its own
                // pointer to store and later free.
                IntPtr copy = Marshal.AllocHGlobal(data.Length + 1);
                if (cbData > 0)
                {
                    // Copies out of native memory into a managed array and then into the kept
                    // block, so the data stays readable after the handler returns.
                    Marshal.Copy(lpData, data, 0, data.Length);
                    Marshal.Copy(data, 0, copy, data.Length);
                }
                lock (results)
                {
                    // Add throws if the same command id ever delivers a second result.
                    results.Add(hrCmdID, new KeyValuePair<uint, IntPtr>(dwCode, copy));
                    // Wakes every thread waiting in Result; each one rechecks for its own id.
                    Monitor.PulseAll(results);
                }
            };
            ril.eventRILNotify += delegate(Object sender, uint dwCode, IntPtr lpData, uint cbData, uint dwParam)
            {
                lock (notifications)
                {
                    notifications.Add(dwCode);
                }
            };
            // Initialize must succeed before the handlers can receive anything.
            Assert.Equal(0, ril.Initialize(rilNotifyClasses));
        }

        /// <summary>
        /// Waits for the result of the command that returned hr, and returns its code and data.
        /// </summary>
        public KeyValuePair<uint, IntPtr> Result(int hr)
        {
            // A zero or negative return is a failure status rather than a command id, so no result
            // would ever arrive for it.
            Assert.True(hr > 0, "no command id: " + hr);
            lock (results)
            {
                // The loop is needed because a pulse may belong to another command's result. Each
                // wait allows another 5000 ms, so a steady stream of unrelated results can stretch
                // the total wait.
                while (!results.ContainsKey(hr))
                {
                    Assert.True(Monitor.Wait(results, 5000), "no result for " + hr);
                }
                // The entry stays in the dictionary, so the same id can be read again, and its
                // data is freed once, in Dispose.
                return results[hr];
            }
        }

        /// <summary>
        /// Returns the kept data pointer, which stays valid until Dispose.
        /// </summary>
        public IntPtr Ok(int hr)
        {
            KeyValuePair<uint, IntPtr> result = Result(hr);
            Assert.Equal(RIL.RIL_RESULT_OK, result.Key);
            return result.Value;
        }

        public void Refused(int hr)
        {
            Assert.NotEqual(RIL.RIL_RESULT_OK, Result(hr).Key);
        }

        public uint[] CallIds()
        {
            List<uint> ids = new List<uint>();
            // ids is read only after Ok has waited for the list command's result.
            Ok(ril.GetCallList(delegate(uint dwCode, RIL.RILCALLINFO[] calls, uint dwParam)
            {
                foreach (RIL.RILCALLINFO call in calls)
                {
                    ids.Add(call.dwID);
                }
            }));
            return ids.ToArray();
        }

        public int DevSpecific(uint dwCmd)
        {
            // Sends only the command header, with cbSize and the size argument both set to
            // RILDEVSPEC_SIZE.
            return ril.DevSpecific(new RIL.RILDEVSPECIFIC { dwCmd = dwCmd, cbSize = RIL.RILDEVSPEC_SIZE }, RIL.RILDEVSPEC_SIZE);
        }

        public void Dispose()
        {
            // The handle is closed before the copies are freed. No data pointer returned by Ok may
            // be used after this.
            ril.Deinitialize();
            lock (results)
            {
                foreach (KeyValuePair<uint, IntPtr> result in results.Values)
                {
                    Marshal.FreeHGlobal(result.Value);
                }
            }
        }
    }

    /// <summary>
    /// One test for each job in shared/JOBS.md, through RIL on the stand-ins in stubs/, then the
    /// rules that the jobs rest on. Each test opens a new RIL, so the device starts from power-on.
    /// </summary>
    public class RILTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so this initializer opens a
        /// fresh RIL per test and Dispose below closes it.
        /// </summary>
        private readonly Phone phone = new Phone(RIL.RIL_NCLASS_ALL);
        private readonly RIL ril;

        public RILTests()
        {
            ril = phone.ril;
        }

        public void Dispose()
        {
            phone.Dispose();
        }

        /// <summary>
        /// With overwrite set to 1, setenv replaces any value already set. Nothing resets it, so
        /// tests that run later see the last value written.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void WithoutHandle_DeinitializeAndManageCallsReturnMinusOne()
        {
            RIL closed = new RIL();
            // A RIL that was never initialized has no handle, and these two calls return -1 with
            // no result to wait for.
            Assert.Equal(-1, closed.Deinitialize());
            Assert.Equal(-1, closed.ManageCalls(RIL.RIL_CALLCMD_RELEASEALLCALLS, 0));
        }

        [Fact]
        public void Deinitialize_ClosesTheHandle()
        {
            Assert.Equal(0, ril.Deinitialize());
            // After Deinitialize, commands fail at once with a negative status. Initializing the
            // same object again makes Hangup succeed.
            Assert.True(ril.Hangup() < 0);
            Assert.Equal(0, ril.Initialize(RIL.RIL_NCLASS_ALL));
            phone.Ok(ril.Hangup());
        }

        [Fact]
        public void InitializeTwice_KeepsOneHandle()
        {
            Assert.Equal(0, ril.Initialize(RIL.RIL_NCLASS_ALL));
            phone.Ok(ril.Dial("5550100", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            // The second Initialize also returns 0, and the dial then produces exactly one
            // call-state notification, not one per Initialize.
            Assert.Equal(new uint[] { RIL.RIL_NOTIFY_CALLSTATECHANGED }, phone.notifications);
        }

        [Fact]
        public void Results_ComeWithTheirCommandIdsCodesAndData()
        {
            int refused = ril.SetRoamingMode(0);
            int accepted = ril.GetRoamingMode();
            // Distinct command ids let Result tell the refused SetRoamingMode apart from the
            // GetRoamingMode that succeeds. That data reads back automatic roaming.
            Assert.NotEqual(refused, accepted);
            phone.Refused(refused);
            Assert.Equal(RIL.RIL_ROAMMODE_AUTOMATICA, ril.MarshalInGetRoamingModeIn(phone.Ok(accepted)).dwRoamingMode);
        }

        [Fact]
        public void Notifications_ReachOnlyTheClassesAskedFor()
        {
            using (Phone messagesOnly = new Phone(RIL.RIL_NCLASS_MESSAGE))
            {
                phone.Ok(ril.Dial("5550100", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
                // The second handle's own command is awaited so that its result handler has run
                // before its notification list is checked.
                messagesOnly.Ok(messagesOnly.ril.GetRoamingMode());
                // The device is shared, yet only the handle registered for all classes records the
                // call-state change from the dial.
                Assert.Equal(new uint[] { RIL.RIL_NOTIFY_CALLSTATECHANGED }, phone.notifications);
                Assert.Empty(messagesOnly.notifications);
            }
        }

        [Fact]
        public void Dial_AddsACall_AndRefusesAnEmptyAddress()
        {
            phone.Ok(ril.Dial("5550100", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            // The empty address is refused without adding a call, so only id 1 from the first dial
            // is listed.
            phone.Refused(ril.Dial("", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            Assert.Equal(new uint[] { 1 }, phone.CallIds());
        }

        [Fact]
        public void Hangup_EndsEveryCall()
        {
            phone.Ok(ril.Dial("5550100", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            phone.Ok(ril.Dial("5550101", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            phone.Ok(ril.Hangup());
            // One Hangup ends both calls.
            Assert.Empty(phone.CallIds());
        }

        [Fact]
        public void ManageCalls_ReleasesOneCallOrAll()
        {
            phone.Ok(ril.Dial("5550100", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            phone.Ok(ril.Dial("5550101", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            phone.Ok(ril.ManageCalls(RIL.RIL_CALLCMD_RELEASECALL, 1));
            // Call 1 is already gone, so releasing it again is refused.
            phone.Refused(ril.ManageCalls(RIL.RIL_CALLCMD_RELEASECALL, 1));
            // This command with id 0 is refused here and changes nothing.
            phone.Refused(ril.ManageCalls(RIL.RIL_CALLCMD_HOLDACTIVE_ACCEPTHELD, 0));
            // Ids are not renumbered, so the remaining call keeps id 2.
            Assert.Equal(new uint[] { 2 }, phone.CallIds());
            phone.Ok(ril.ManageCalls(RIL.RIL_CALLCMD_RELEASEALLCALLS, 0));
            Assert.Empty(phone.CallIds());
        }

        [Fact]
        public void GetCallList_HandsEachCallToTheCallback()
        {
            phone.Ok(ril.Dial("5550100", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            phone.Ok(ril.Dial("5550101", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            Assert.Equal(new uint[] { 1, 2 }, phone.CallIds());

            RIL closed = new RIL();
            // Without a handle, GetCallList returns a negative status even with a null callback,
            // and a second try does the same.
            Assert.True(closed.GetCallList(null) < 0);
            Assert.True(closed.GetCallList(null) < 0);
        }

        [Fact]
        public void GetRILCallInfo_SplitsIntoWhole1072ByteRecords()
        {
            IntPtr buffer = Marshal.AllocHGlobal(2200);
            // Writes dwID, at offset 8 of each record, into the first record and into the one
            // starting at byte 1072.
            Marshal.WriteInt32(buffer, 8, 7);
            Marshal.WriteInt32(buffer, 1072 + 8, 9);
            // 2200 bytes hold two whole 1072-byte records (2144 bytes). The other 56 bytes make no
            // third record, so exactly two calls come back.
            RIL.RILCALLINFO[] calls = ril.GetRILCallInfo(buffer, 2200);
            Marshal.FreeHGlobal(buffer);
            Assert.Equal(new uint[] { 7, 9 }, Array.ConvertAll(calls, call => call.dwID));
        }

        [Fact]
        public void DTMF_NeedsACallAValidDigitAndAStartedTone()
        {
            // There is no call yet, so a tone is refused even for a valid digit.
            phone.Refused(ril.StartDTMF('5'));
            phone.Ok(ril.Dial("5550100", RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            phone.Refused(ril.StartDTMF('X'));
            phone.Ok(ril.StartDTMF('5'));
            // Stopping needs the same digit that started the tone.
            phone.Refused(ril.StopDTMF('6'));
            phone.Ok(ril.StopDTMF('5'));
        }

        [Fact]
        public void SetLockingStatus_TurnsTheSimLockOnWithTheRightPinOnly()
        {
            // Only 1234 is accepted as the PIN here, so 0000 is refused and the lock stays
            // disabled.
            phone.Refused(ril.SetLockingStatus(RIL.RIL_LOCKFACILITY_SIM, "0000", RIL.RIL_LOCKINGSTATUS_ENABLED));
            Assert.Equal(RIL.RIL_LOCKINGSTATUS_DISABLED, ril.MarshalInGetLockingStatusIn(phone.Ok(ril.GetLockingStatus(RIL.RIL_LOCKFACILITY_SIM, 0))).dwLockingStatus);
            phone.Ok(ril.SetLockingStatus(RIL.RIL_LOCKFACILITY_SIM, "1234", RIL.RIL_LOCKINGSTATUS_ENABLED));
            Assert.Equal(RIL.RIL_LOCKINGSTATUS_ENABLED, ril.MarshalInGetLockingStatusIn(phone.Ok(ril.GetLockingStatus(RIL.RIL_LOCKFACILITY_SIM, 0))).dwLockingStatus);
        }

        [Fact]
        public void ChangeLockingPassword_ReplacesThePin()
        {
            phone.Ok(ril.ChangeLockingPassword(RIL.RIL_LOCKFACILITY_SIM, RIL.RIL_PASSWORDTYPE_PIN, "1234", "4321"));
            // After the change, the old PIN is refused and the new one is accepted.
            phone.Refused(ril.SetLockingStatus(RIL.RIL_LOCKFACILITY_SIM, "1234", RIL.RIL_LOCKINGSTATUS_ENABLED));
            phone.Ok(ril.SetLockingStatus(RIL.RIL_LOCKFACILITY_SIM, "4321", RIL.RIL_LOCKINGSTATUS_ENABLED));
        }

        [Fact]
        public void WrongPins_LockThePhoneUntilUnlockedWithThePuk()
        {
            // Each pass checks that the phone is still ready, then spends one wrong PIN on
            // ChangeLockingPassword. After three wrong PINs, the state moves to needing the PUK.
            for (int tries = 0; tries < 3; tries++)
            {
                Assert.Equal(RIL.RIL_LOCKEDSTATE_READY, ril.MarshalInGetPhoneLockedStateIn(phone.Ok(ril.GetPhoneLockedState())).dwPhoneLockedState);
                phone.Refused(ril.ChangeLockingPassword(RIL.RIL_LOCKFACILITY_SIM, RIL.RIL_PASSWORDTYPE_PIN, "0000", "1111"));
            }
            Assert.Equal(RIL.RIL_LOCKEDSTATE_SIM_PUK, ril.MarshalInGetPhoneLockedStateIn(phone.Ok(ril.GetPhoneLockedState())).dwPhoneLockedState);
            // While the phone waits for the PUK, even the PIN 1234 is refused.
            phone.Refused(ril.SetLockingStatus(RIL.RIL_LOCKFACILITY_SIM, "1234", RIL.RIL_LOCKINGSTATUS_ENABLED));
            phone.Refused(ril.UnlockPhone("00000000", "1111"));
            // UnlockPhone takes the PUK and a new PIN. The wrong PUK is refused, and the right one
            // returns the phone to ready with 1111 as the PIN.
            phone.Ok(ril.UnlockPhone("12345678", "1111"));
            Assert.Equal(RIL.RIL_LOCKEDSTATE_READY, ril.MarshalInGetPhoneLockedStateIn(phone.Ok(ril.GetPhoneLockedState())).dwPhoneLockedState);
            phone.Ok(ril.SetLockingStatus(RIL.RIL_LOCKFACILITY_SIM, "1111", RIL.RIL_LOCKINGSTATUS_ENABLED));
        }

        [Fact]
        public void PreferredPrivacyMode_KeepsAKnownMode()
        {
            phone.Ok(ril.SetPreferredPrivacyMode(RIL.RIL_CALLPRIVACY_ENHANCED));
            // The value 3 is refused, and the enhanced mode set before it is kept.
            phone.Refused(ril.SetPreferredPrivacyMode(3));
            Assert.Equal(RIL.RIL_CALLPRIVACY_ENHANCED, ril.MarshalInGetPreferredPrivacyModeIn(phone.Ok(ril.GetPreferredPrivacyMode())).dwPreferredPrivacyMode);
        }

        [Fact]
        public void RoamingMode_KeepsAKnownMode()
        {
            phone.Ok(ril.SetRoamingMode(RIL.RIL_ROAMMODE_HOMEONLY));
            // Likewise, 4 is refused and home-only roaming stays.
            phone.Refused(ril.SetRoamingMode(4));
            Assert.Equal(RIL.RIL_ROAMMODE_HOMEONLY, ril.MarshalInGetRoamingModeIn(phone.Ok(ril.GetRoamingMode())).dwRoamingMode);
        }

        [Fact]
        public void GetPositionInfo_AnswersTheModemModesCell()
        {
            IntPtr gsm = phone.Ok(ril.GetPositionInfo());
            // The same result data is read twice: first its type, then as the struct that type
            // names. Its cbSize is 64 for GSM and 60 for CDMA.
            Assert.Equal(RIL.RIL_POSITIONTYPE_GSM, ril.GetPositionInfoType(gsm));
            Assert.Equal(64u, ril.MarshalInGetPositionInfoGsmIn(gsm).cbSize);

            // Switching the modem to CDMA mode changes the kind of cell data the next query
            // returns.
            phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_SWITCHMODEMTOCDMAMODE));
            IntPtr cdma = phone.Ok(ril.GetPositionInfo());
            Assert.Equal(RIL.RIL_POSITIONTYPE_CDMA, ril.GetPositionInfoType(cdma));
            Assert.Equal(60u, ril.MarshalInGetPositionInfoCdmaIn(cdma).cbSize);
        }

        [Theory]
        [InlineData("7")]
        [InlineData("5")]
        public void GetEquipmentState_AnswersTheReadyStateOnEitherPlatform(string majorVersion)
        {
            // Each case sets WM_MAJOR_VERSION before the query, and both cases must give the same
            // ready state.
            setenv("WM_MAJOR_VERSION", majorVersion, 1);
            RIL.RILEQUIPMENTSTATE_IN state = ril.MarshalInGetEquipmentStateIn(phone.Ok(ril.GetEquipmentState()));
            Assert.Equal(RIL.RIL_READYSTATE_SIM | RIL.RIL_READYSTATE_UNLOCKED, state.dwReadyState);
        }

        [Theory]
        [InlineData("7")]
        [InlineData("5")]
        public void DevSpecific_RunsEachCommandOnEitherPlatform(string majorVersion)
        {
            setenv("WM_MAJOR_VERSION", majorVersion, 1);
            RIL.RILDEVSPECGETPINRETRY_OUT pinRetry = new RIL.RILDEVSPECGETPINRETRY_OUT { dwCmd = RIL.RIL_DEVSPECIFIC_GET_PIN_RETRY, cbSize = RIL.RILDEVSPECGETPINRETRY_OUT_SIZE };
            // The request carries its own size. The answer reports 3 PIN tries and 10 unblock
            // tries left on a fresh handle.
            RIL.RILDEVSPECGETPINRETRY_IN tries = ril.MarshalInDevSpecGetPinRetryIn(phone.Ok(ril.DevSpecific(pinRetry, RIL.RILDEVSPECGETPINRETRY_OUT_SIZE)));
            Assert.Equal(3u, tries.dwNumRetries);
            Assert.Equal(10u, tries.dwNumUnblockRetries);

            // The RUIM status follows the modem mode: 0 in GSM mode, 1 after switching to CDMA,
            // and 0 again after switching back.
            Assert.Equal(0u, ril.MarshalInGetRuimEnableStatus(phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_IS_RUIM_ENABLED))).dwRuimEnableStatus);
            phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_SWITCHMODEMTOCDMAMODE));
            Assert.Equal(1u, ril.MarshalInGetRuimEnableStatus(phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_IS_RUIM_ENABLED))).dwRuimEnableStatus);
            phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_SWITCHMODEMTOGSMMODE));
            Assert.Equal(0u, ril.MarshalInGetRuimEnableStatus(phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_IS_RUIM_ENABLED))).dwRuimEnableStatus);

            // The store type read first is kept, changed by the RUIM command and restored by the
            // phone command.
            uint phoneStore = ril.MarshalCDMASmsConfig(phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_GET_SMS_STORAGE_CONFIG))).StoreType;
            phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_SET_SMS_STORAGE_RUIM));
            Assert.NotEqual(phoneStore, ril.MarshalCDMASmsConfig(phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_GET_SMS_STORAGE_CONFIG))).StoreType);
            phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_SET_SMS_STORAGE_PHONE));
            Assert.Equal(phoneStore, ril.MarshalCDMASmsConfig(phone.Ok(phone.DevSpecific(RIL.RIL_DEVSPECIFIC_GET_SMS_STORAGE_CONFIG))).StoreType);

            // Command 0 is refused.
            phone.Refused(phone.DevSpecific(0));

            // The bytes that dwSize asks for past the struct are zeros, not the array allocated after it.
            object header = new RIL.RILDEVSPECIFIC { dwCmd = RIL.RIL_DEVSPECIFIC_GET_PIN_RETRY };
            byte[] following = { 0xFF, 0xFF, 0xFF, 0xFF };
            // The slice from byte 12 on must be 52 zero bytes, so the returned array is 64 bytes
            // long.
            Assert.Equal(new byte[52], ril.RILDevSpecToByteArray(header, RIL.RILDEVSPECGETPINRETRY_OUT_SIZE)[12..]);
        }
    }
}
