/*
 * Declares enums and a struct used elsewhere, across three namespaces: a task filter, device and
 * radio types with a native radio device record, and Outlook folder and notification values.
 */
using System;

namespace FECommandProvider {
	/// <summary>
	/// Distinct from OutlookNotifier.TaskFilter, which nests its own type with a None member and
	/// Overdued in place of Dued.
	/// </summary>
	public enum TaskFilter {
		DueToday = 0x1,
		Dued = 0x2
	}
}

namespace BelteNo {
	#region System Controls

	public enum Status {
		Disabled = 0,
		Enabled = 1,
		Unknown = 2
	}


	#region Radio
	internal enum RADIODEVTYPE {
		RADIODEVICES_MANAGED = 1,
		RADIODEVICES_PHONE,
		RADIODEVICES_BLUETOOTH
	}

	internal enum SAVEACTION {
		RADIODEVICES_DONT_SAVE = 0,
		RADIODEVICES_PRE_SAVE,
		RADIODEVICES_POST_SAVE
	}

	/// <summary>
	/// Phone and Bluetooth take their values, 2 and 3, from RADIODEVTYPE, while WiFi is 1, the same
	/// number as RADIODEVICES_MANAGED.
	/// </summary>
	public enum DeviceType {
		Phone = (int)RADIODEVTYPE.RADIODEVICES_PHONE,
		Bluetooth = (int)RADIODEVTYPE.RADIODEVICES_BLUETOOTH,
		WiFi = 1,
		Unknown = 4
	}


	/// <summary>
	/// The two names are pointers to unmanaged strings and pNext links to the next record, so field
	/// order must match the native layout.
	/// </summary>
	internal struct RDD {
		public IntPtr pszDeviceName;
		public IntPtr pszDisplayName;

		public int dwState;
		public int dwDesired;
		public RADIODEVTYPE DeviceType;
		public IntPtr pNext;
	}
	#endregion
	#endregion
}

namespace PoomExtensions {
	#region Pocket PC Interop
	enum OlDefaultFolders {
		Calendar = 9,
		Contacts = 10,
		Tasks = 13,
		Cities = 101,
		Infrared = 102
	}

	[Flags]
	enum PimFolderNotification : int {
		Remote = 0x1,
		Local = 0x2,
		/// <summary>
		/// Both bits set, value 3.
		/// </summary>
		All = Remote | Local,
	}
	#endregion

}
