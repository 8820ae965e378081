using System;
using System.Runtime.InteropServices;

namespace BelteNo
{
    /// <summary>
    /// One radio of the device's wireless list. It keeps the list it was found in until Dispose.
    /// </summary>
    public class RadioDevice : IDisposable
    {
        private IntPtr list;
        private IntPtr device;

        internal RadioDevice(IntPtr list, IntPtr device)
        {
            this.list = list;
            this.device = device;
        }

        private RDD Info
        {
            get { return (RDD)Marshal.PtrToStructure(device, typeof(RDD)); }
        }

        public string DeviceName
        {
            get { return Marshal.PtrToStringUni(Info.pszDeviceName); }
        }

        /// <summary>
        /// Read anew from the device each time.
        /// </summary>
        public Status Status
        {
            get
            {
                using (RadioDevice current = RadioDeviceManager.Find(Info.DeviceType))
                {
                    if (current == null)
                        return Status.Unknown;
                    return current.Info.dwState == 0 ? Status.Disabled : Status.Enabled;
                }
            }
        }

        public void ChangeState(bool on)
        {
            Win32.ChangeRadioState(device, on ? 1 : 0, SAVEACTION.RADIODEVICES_PRE_SAVE);
        }

        public void Dispose()
        {
            if (list != IntPtr.Zero)
            {
                Win32.FreeDevicesList(list);
                list = IntPtr.Zero;
                device = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Finds the phone, Bluetooth and WiFi radios. Each device it hands out is the caller's to
    /// dispose.
    /// </summary>
    public class RadioDeviceManager : IDisposable
    {
        public enum CEDEVICE_POWER_STATE
        {
            PwrDeviceUnspecified = -1,
            D0 = 0,
            D1,
            D2,
            D3,
            D4,
            PwrDeviceMaximum
        }

        private const int POWER_NAME = 1;
        /// <summary>
        /// The power class of network adapters, which names a WiFi adapter to the power manager.
        /// </summary>
        private const string NdisPowerClass = "{98C5250D-C29A-4985-AE5F-AFE5367E5006}\\";

        [DllImport("coredll")]
        private static extern int SetDevicePower(string pvDevice, int dwDeviceFlags, CEDEVICE_POWER_STATE DeviceState);

        public RadioDevice PhoneDevice
        {
            get { return Find(RADIODEVTYPE.RADIODEVICES_PHONE); }
        }

        public RadioDevice BluetoothDevice
        {
            get { return Find(RADIODEVTYPE.RADIODEVICES_BLUETOOTH); }
        }

        public RadioDevice WiFiDevice
        {
            get { return Find(RADIODEVTYPE.RADIODEVICES_MANAGED); }
        }

        internal static RadioDevice Find(RADIODEVTYPE type)
        {
            IntPtr list = IntPtr.Zero;
            if (Win32.GetWirelessDevices(ref list, 0) != Win32.S_OK)
                return null;
            for (IntPtr device = list; device != IntPtr.Zero; )
            {
                RDD info = (RDD)Marshal.PtrToStructure(device, typeof(RDD));
                if (info.DeviceType == type)
                    return new RadioDevice(list, device);
                device = info.pNext;
            }
            Win32.FreeDevicesList(list);
            return null;
        }

        /// <summary>
        /// Powers the WiFi adapter of that name up (D0) or down (D4).
        /// </summary>
        public void WiFiToggle(string name, CEDEVICE_POWER_STATE state)
        {
            SetDevicePower(NdisPowerClass + name, POWER_NAME, state);
        }

        public void Dispose()
        {
        }
    }
}
