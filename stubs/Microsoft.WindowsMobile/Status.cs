// Stand-in for Microsoft.WindowsMobile.Status, the phone's state broker. A RegistryState watches its
// registry value and raises Changed with the new value when it changes. The phone's system
// properties are kept here as values of HKEY_CURRENT_USER\Software\BelteNoStubs\SystemState, one
// value a property, named after it.
using System;
using System.Threading;
using Microsoft.Win32;

namespace Microsoft.WindowsMobile.Status
{
	public enum SystemProperty
	{
		MessagingSmsUnread,
		PhoneMissedCalls,
		PhoneSignalStrength,
		PowerBatteryStrength
	}

	public class ChangeEventArgs : EventArgs
	{
		private object newValue;

		public ChangeEventArgs(object newValue)
		{
			this.newValue = newValue;
		}

		public object NewValue
		{
			get { return newValue; }
		}
	}

	public delegate void ChangeEventHandler(object sender, ChangeEventArgs args);

	public class RegistryState : IDisposable
	{
		private const int PollMilliseconds = 200;
		private string key;
		private string valueName;
		private object last;
		private Timer timer;

		public event ChangeEventHandler Changed;

		/// <summary>
		/// Unlike the library, this stub ignores useFormThread: a timer polls the value every 200
		/// ms and raises Changed on a thread-pool thread, whereas the library with true raises it
		/// on the thread that created the form.
		/// </summary>
		public RegistryState(string key, string valueName, bool useFormThread)
		{
			this.key = key;
			this.valueName = valueName;
			last = CurrentValue;
			timer = new Timer(Poll, null, PollMilliseconds, PollMilliseconds);
		}

		public string Key
		{
			get { return key; }
		}

		public string ValueName
		{
			get { return valueName; }
		}

		public object CurrentValue
		{
			get { return Registry.GetValue(key, valueName, null); }
		}

		private void Poll(object state)
		{
			object value = CurrentValue;
			if (Equals(value, last))
				return;
			last = value;
			ChangeEventHandler changed = Changed;
			if (changed != null)
				changed(this, new ChangeEventArgs(value));
		}

		public void Dispose()
		{
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}
		}
	}

	public class SystemState : RegistryState
	{
		public const string StateKey = @"HKEY_CURRENT_USER\Software\BelteNoStubs\SystemState";
		private SystemProperty property;

		public SystemState(SystemProperty property) : this(property, false)
		{
		}

		public SystemState(SystemProperty property, bool useFormThread) : base(StateKey, property.ToString(), useFormThread)
		{
			this.property = property;
		}

		public SystemProperty Property
		{
			get { return property; }
		}

		public static object GetValue(SystemProperty property)
		{
			return Registry.GetValue(StateKey, property.ToString(), null);
		}

		public static int MessagingSmsUnread
		{
			get { return Convert.ToInt32(GetValue(SystemProperty.MessagingSmsUnread) ?? 0); }
		}
	}
}
