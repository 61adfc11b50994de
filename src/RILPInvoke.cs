/*
 * Declares the P/Invoke bindings to the native ril library and the two delegate types it calls
 * back through. RIL_Initialize takes both delegates and a mask of notification classes, and writes
 * a handle through its out parameter. Every other function takes that handle first and returns an
 * int status. RIL_DevSpecific and RIL_GetEquipmentState each have two overloads that bind the same
 * export by EntryPoint with different argument lists. Passwords travel as byte arrays that the
 * caller encodes, while the dial address is a string.
 */
using System;
using System.Runtime.InteropServices;

namespace WMCSharp
{
    /// <summary>
    /// Signatures of the callbacks handed to RIL_Initialize. Results carry the command id that the
    /// call returned; notifications carry only their code.
    /// </summary>
    public delegate void RILRESULTCALLBACK(uint dwCode, int hrCmdID, IntPtr lpData, uint cbData, uint dwParam);

    public delegate void RILNOTIFYCALLBACK(uint dwCode, IntPtr lpData, uint cbData, uint dwParam);

    /// <summary>
    /// The phone's ril.dll. Each function returns an HRESULT: a positive one is the command id
    /// whose result arrives later by the result callback. Both forms of an overloaded function
    /// call the one native entry point.
    /// </summary>
    public class RILPInvoke
    {
        /// <summary>
        /// The marshaler gives native code a function pointer for each delegate but does not keep
        /// the delegate alive, so the caller must hold references to both for as long as the handle
        /// is open.
        /// </summary>
        [DllImport("ril")]
        public static extern int RIL_Initialize(uint dwIndex, RILRESULTCALLBACK pfnResult, RILNOTIFYCALLBACK pfnNotify, uint dwNotificationClasses, uint dwParam, out IntPtr lphRil);

        [DllImport("ril")]
        public static extern int RIL_Deinitialize(IntPtr hRil);

        [DllImport("ril")]
        public static extern int RIL_ChangeLockingPassword(IntPtr hRil, uint dwFacility, uint dwOldPasswordType, byte[] lpszOldPassword, byte[] lpszNewPassword);

        [DllImport("ril")]
        public static extern int RIL_Dial(IntPtr hRil, string lpszAddress, uint dwType, uint dwOptions);

        [DllImport("ril")]
        public static extern int RIL_DevSpecific(IntPtr hRil, byte[] lpbParams, uint dwSize);

        /// <summary>
        /// Binds the same export as the three-argument form above, with three more values and a
        /// timeout appended.
        /// </summary>
        [DllImport("ril", EntryPoint = "RIL_DevSpecific")]
        public static extern int RIL_DevSpecific(IntPtr hRil, byte[] lpbParams, uint dwSize, uint dwParam1, uint dwParam2, uint dwParam3, uint dwTimeout);

        [DllImport("ril")]
        public static extern int RIL_GetCallList(IntPtr hRil);

        [DllImport("ril")]
        public static extern int RIL_GetEquipmentState(IntPtr hRil);

        /// <summary>
        /// Binds the same export as the form above, with one extra pointer argument.
        /// </summary>
        [DllImport("ril", EntryPoint = "RIL_GetEquipmentState")]
        public static extern int RIL_GetEquipmentState(IntPtr hRil, IntPtr lpParam);

        [DllImport("ril")]
        public static extern int RIL_GetLockingStatus(IntPtr hRil, uint dwFacility, uint dwPassword);

        [DllImport("ril")]
        public static extern int RIL_GetPhoneLockedState(IntPtr hRil);

        [DllImport("ril")]
        public static extern int RIL_GetPreferredPrivacyMode(IntPtr hRil);

        [DllImport("ril")]
        public static extern int RIL_GetRoamingMode(IntPtr hRil);

        [DllImport("ril")]
        public static extern int RIL_GetPositionInfo(IntPtr hRil);

        [DllImport("ril")]
        public static extern int RIL_Hangup(IntPtr hRil);

        [DllImport("ril")]
        public static extern int RIL_ManageCalls(IntPtr hRil, uint dwCommand, uint dwID);

        [DllImport("ril")]
        public static extern int RIL_SetLockingStatus(IntPtr hRil, uint dwFacility, byte[] lpszPassword, uint dwStatus);

        [DllImport("ril")]
        public static extern int RIL_SetPreferredPrivacyMode(IntPtr hRil, uint dwPreferredPrivacyMode);

        [DllImport("ril")]
        public static extern int RIL_SetRoamingMode(IntPtr hRil, uint dwRoamingMode);

        /// <summary>
        /// The attribute sets no CharSet, so ch is marshalled with the default ANSI setting, one
        /// byte per digit.
        /// </summary>
        [DllImport("ril")]
        public static extern int RIL_StartDTMF(IntPtr hRil, char ch);

        [DllImport("ril")]
        public static extern int RIL_StopDTMF(IntPtr hRil, char ch);

        [DllImport("ril")]
        public static extern int RIL_UnlockPhone(IntPtr hRil, byte[] lpszPassword, byte[] lpszNewPassword);
    }
}
