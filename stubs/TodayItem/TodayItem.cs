// Stand-in for the native Today-screen item: it leaves its window handle (none here), the app
// folder and the item's height under HKLM\Software\BelteNo, then starts BelteNoToday.exe as a
// process of its own (through Mono here), which reads and writes this one's standard streams.
using System;
using System.Diagnostics;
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
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(appPath, "BelteNoToday.exe") + "\"");
		start.UseShellExecute = false;
		using (Process today = Process.Start(start))
			today.WaitForExit();
	}
}
