/*
 * Declares platform invoke bindings for native libraries: three ossvcs.dll exports bound by
 * ordinal, one Phone.dll call-log function, and two coredll window functions. GetWirelessDevices
 * takes its IntPtr by ref, so native code can write a pointer back for the other two ossvcs calls
 * to receive.
 */
using System;
using System.Runtime.InteropServices;

namespace BelteNo
{
    /// <summary>
    /// Contains methods for communicating with Win32 APIs.
    /// </summary>
    public class Win32 
    {

        /// <summary>
        /// Standard HRESULT success value, for comparing the int results of these imports.
        /// </summary>
        internal const int S_OK = 0;

        /// <summary>
        /// The int base type makes each filter marshal as a 32-bit value to PhoneShowCallLog.
        /// </summary>
        public enum CALLLOGFILTER : int
        {
            CALLLOGFILTER_ALL_CALLS = 0x00000000,
            CALLLOGFILTER_MISSED = 0x00000001,
            CALLLOGFILTER_INCOMING = 0x00000002,
            CALLLOGFILTER_OUTGOING = 0x00000003,
        }

        /// <summary>
        /// A leading "#" in EntryPoint selects the export by ordinal number instead of by name.
        /// </summary>
        [DllImport("ossvcs.dll", EntryPoint = "#276")]
        internal static extern int GetWirelessDevices(ref IntPtr pDevices, int dwFlags);

        [DllImport("ossvcs.dll", EntryPoint = "#280")]
        internal static extern int FreeDevicesList(IntPtr pDevices);

        [DllImport("ossvcs.dll", EntryPoint = "#273")]
        internal static extern int ChangeRadioState(IntPtr pDevices, int dwState, SAVEACTION sa);

        [DllImport("Phone.dll", EntryPoint = "PhoneShowCallLog")]
        internal static extern int PhoneShowCallLog(CALLLOGFILTER iCallLogFilter);

        // Find the window handle of the calllogwindow
        [DllImport("coredll")]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        // Bring the callloogwindow to front
        [DllImport("coredll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    
    }
}
