/*
 * Listens for changes to one registry value through the aygshell notification API and raises
 * Changed when one arrives. The constructor stores the root, key and value name in a single args
 * object and registers RegistryChanged as the native callback. On each notification
 * RegistryChanged rereads the value through Microsoft.Win32.Registry, using a path built from the
 * root constant, and passes the same args object to every handler. Dispose closes the notification
 * handle if registration returned one.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BelteNo
{
	public class RegistryRoot
	{
		public const int HKEY_CLASSES_ROOT=unchecked((int)0x80000000);
		public const int HKEY_CURRENT_USER=unchecked((int)0x80000001);
		public const int HKEY_LOCAL_MACHINE=unchecked((int)0x80000002);
	}
		
	public delegate void REGISTRYNOTIFYCALLBACK(IntPtr hNotify, uint dwUserData, ref byte pData, uint cbData);

	public delegate void RegistryChangedEvent(object sender, RegistryChangedEventArgs e);

	public class RegistryChangedEventArgs : EventArgs
	{
			public object Value;
		public string Key;
		public string ValueName;
		public int RootKey;
	}
		
	public class RegistryMonitor : IDisposable
	{
		/// <summary>
		/// The delegate given to native code is held in this field so it stays reachable for as
		/// long as this monitor does, and native code can keep calling it.
		/// </summary>
		public REGISTRYNOTIFYCALLBACK Callback;
		private RegistryChangedEvent changed;
			
		[DllImport("aygshell.dll", EntryPoint = "RegistryNotifyCallback")]
		static extern IntPtr CERegistryNotifyCallback(IntPtr hKey,string pszSubKey,string pszValueName, REGISTRYNOTIFYCALLBACK pfnRegistryNotifyCallback, uint dwUserData ,IntPtr pCondition,ref IntPtr phNotify);
			
		[DllImport("aygshell.dll", EntryPoint = "RegistryCloseNotification")]
		static extern IntPtr RegistryCloseNotification(IntPtr hNotify);
			
		IntPtr _hNotify=IntPtr.Zero;
		/// <summary>
		/// One instance is reused for every notification, so handlers all receive the same object
		/// and its Value is overwritten on the next change.
		/// </summary>
		RegistryChangedEventArgs arg=new RegistryChangedEventArgs();
		
		internal IntPtr S_OK=IntPtr.Zero;

		//HKEY_LOCAL_MACHINE = 0x80000002
		public RegistryMonitor(int rootKey,string key, string valueName)
		{
			Callback=new REGISTRYNOTIFYCALLBACK(RegistryChanged);
			arg.RootKey=rootKey;
			arg.Key=key;
			arg.ValueName=valueName;
			arg.Value=null;
			// The returned result is not checked; _hNotify stays IntPtr.Zero unless the call
			// writes a handle, and Dispose relies on that.
			CERegistryNotifyCallback(new IntPtr(rootKey),key,valueName,
                Callback, 0,IntPtr.Zero,ref  _hNotify);
		}
		public event RegistryChangedEvent Changed
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add	{changed += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove{changed -= value;}
		}

		public void RegistryChanged(IntPtr hNotify, uint dwUserData, ref byte pData, uint cbData)
		{
			if (changed!=null)
			{
				// Only the three RegistryRoot constants are mapped to a path; any other root
				// leaves Value at its previous content, which is null before the first match.
				switch (arg.RootKey)
				{
					case RegistryRoot.HKEY_CLASSES_ROOT:
						arg.Value=Registry.GetValue(@"HKEY_CLASSES_ROOT\"+arg.Key,arg.ValueName,null);
						break;
					case RegistryRoot.HKEY_CURRENT_USER:
						arg.Value=Registry.GetValue(@"HKEY_CURRENT_USER\"+arg.Key,arg.ValueName,null);
						break;
					case RegistryRoot.HKEY_LOCAL_MACHINE:
						arg.Value=Registry.GetValue(@"HKEY_LOCAL_MACHINE\"+arg.Key,arg.ValueName,null);
						break;
				}
				changed(this,arg);
			}
		}

		public void Dispose()
		{
			// A zero handle means nothing was registered, so there is nothing to close.
			if (_hNotify!=IntPtr.Zero)
			{
				RegistryCloseNotification(_hNotify);
			}
		}
	}
}
