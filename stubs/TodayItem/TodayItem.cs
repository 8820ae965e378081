// Stand-in for the native Today-screen item: it leaves its window handle (none here), the app
// folder and the item's height under HKLM\Software\BelteNo, then starts BelteNoToday.exe.
using System;
using System.IO;
using Microsoft.Win32;

static class TodayItem
{
	static void Main()
	{
		string appPath = Path.GetDirectoryName(typeof(TodayItem).Assembly.Location);
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\BelteNo"))
		{
			key.SetValue("NativeHandle", 0, RegistryValueKind.DWord);
			key.SetValue("AppPath", appPath);
			key.SetValue("TodayHeight", 0, RegistryValueKind.DWord);
		}
		AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(appPath, "BelteNoToday.exe"));
	}
}
