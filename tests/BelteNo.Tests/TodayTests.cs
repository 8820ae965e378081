/*
 * Runs BelteNoToday's Main in-process the way the Today item starts it. TodayItem writes the
 * registry values Main reads. RunToday invokes Main while a WinForms timer polls for the home
 * screen, feeds the movie its first lines, hands the form to a test callback and closes it so Main
 * returns. Console error output goes into the error field, which the tests search together with
 * NativeLog. One test checks window wiring and the bottom margin for two registry setups; the
 * other checks which zips in the install folder are imported or rejected before the home screen
 * shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AxShockwaveFlashObjects;
using Microsoft.Win32;
using Xunit;

namespace BelteNo.Tests
{
	/// <summary>
	/// BelteNoToday.exe, started as the Today item starts it: its Main runs with the item's
	/// registry values, and the movie's lines go to the control it hosts.
	/// </summary>
	public class TodayTests
	{
		/// <summary>
		/// Collects Console.Error output across every RunToday call of one test; xUnit builds a new
		/// instance per test, so it starts empty for each.
		/// </summary>
		private StringWriter error = new StringWriter();

		public TodayTests()
		{
			TestApp.Reset();
		}

		/// <summary>
		/// Handle and height are stored as DWORDs and AppPath as the test app folder; CreateSubKey
		/// opens an existing key, so a later call overwrites these values.
		/// </summary>
		private static void TodayItem(int nativeHandle, int todayHeight)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\BelteNo"))
			{
				key.SetValue("NativeHandle", nativeHandle, RegistryValueKind.DWord);
				key.SetValue("AppPath", TestApp.Dir);
				key.SetValue("TodayHeight", todayHeight, RegistryValueKind.DWord);
			}
		}

		/// <summary>
		/// Runs BelteNoToday's Main; once its home screen shows, the movie starts and home is
		/// handed the form, then the form is closed. Returns the messages shown meanwhile.
		/// </summary>
		private List<string> RunToday(Action<Form, AxShockwaveFlash> home)
		{
			// Standard output is discarded and standard error captured; both writers are restored
			// in the finally block even when Main throws.
			TextWriter console = Console.Out, consoleError = Console.Error;
			Console.SetOut(new StringWriter());
			Console.SetError(error);
			Exception failed = null;
			DateTime deadline = DateTime.Now.AddSeconds(30);
			// A System.Windows.Forms timer, so Tick runs on the thread pumping Main's message loop
			// and may touch the form directly; it polls every 50 ms.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "BelteNoTodayForm");
				// GetField without binding flags finds only public instance fields; FEWControl
				// stays null until the home screen control exists, and null means keep waiting.
				BelteNoControl control = form == null ? null : (BelteNoControl)form.GetType().GetField("FEWControl").GetValue(form);
				// The 30 second limit counts only once the form exists; closing the form lets Main
				// return so the TimeoutException is rethrown from the finally block.
				if (control == null && form != null && DateTime.Now > deadline)
				{
					timer.Stop();
					failed = new TimeoutException("The home screen never showed.");
					form.Close();
				}
				if (control == null)
					return;
				// Stopping first keeps this handler from running again while home runs, for
				// instance while a dialog it opens pumps messages.
				timer.Stop();
				AxShockwaveFlash flash = control.Controls.OfType<AxShockwaveFlash>().Single();
				try
				{
					// DownMargin is preset to 0 before INIT_APP, so a later read shows the value
					// the app set during start-up.
					flash.HandleLine("_root.BelteNoAPI.DownMargin=0");
					flash.HandleLine("INIT_APP");
					home(form, flash);
				}
				catch (Exception e)
				{
					// Exceptions are kept rather than thrown inside the message loop; the finally
					// block rethrows them on the test thread.
					failed = e;
				}
				// Closing the form on both success and failure ends Main's message loop, which
				// lets main.Invoke return.
				form.Close();
			};
			timer.Start();
			// Main is non-public, static and parameterless, so it is found through the assembly
			// holding WindowHook and invoked with a null argument list.
			MethodInfo main = typeof(BelteNoToday.WindowHook).Assembly.GetType("BelteNoToday.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			try
			{
				// Every dialog Main shows is closed unanswered; their texts are what RunToday
				// returns.
				return Dialogs.Answer(() => main.Invoke(null, null), dialog => dialog.Close());
			}
			finally
			{
				timer.Dispose();
				Console.SetOut(console);
				Console.SetError(consoleError);
				if (failed != null)
					throw failed;
			}
		}

		[Fact]
		public void StartAsTheTodayItemHostsTheHomeScreenAboveTheSoftKeys()
		{
			// Handle 1234 and height 0: the form's handle is expected in a message to window 1234,
			// and a bottom margin of 31.
			TodayItem(1234, 0);
			long mark = NativeLog.Mark();
			IntPtr handle = IntPtr.Zero;
			string margin = null;
			RunToday((form, flash) =>
			{
				handle = form.Handle;
				margin = flash.GetVariable("_root.BelteNoAPI.DownMargin");
			});
			Assert.Equal("31", margin);
			Assert.Equal(TestApp.Dir, BelteNoControl.path);
			Assert.Contains("SendMessage hwnd=1234 msg=0x4d2 wparam=0 lparam=" + handle, error.ToString());
			Assert.Contains("SetWindowLong hwnd=" + handle + " index=-4", NativeLog.Since(mark));

			// With no native handle and height 80, no message goes to hwnd 0 and DownMargin reads
			// back as 0.
			TodayItem(0, 80);
			RunToday((form, flash) => margin = flash.GetVariable("_root.BelteNoAPI.DownMargin"));
			Assert.Equal("0", margin);
			Assert.DoesNotContain("hwnd=0 msg=0x4d2", error.ToString());
		}

		/// <summary>
		/// Entries alternate entry name and text content, so the array length must be even.
		/// </summary>
		private static void Zip(string name, params string[] entries)
		{
			using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
			{
				for (int i = 0; i < entries.Length; i += 2)
					zip.AddEntry(entries[i], entries[i + 1]);
				zip.Save(Path.Combine(TestApp.Dir, "install", name));
			}
		}

		[Fact]
		public void PendingZipsAreImportedBeforeTheHomeScreenShows()
		{
			// weather.zip is a valid package, empty.zip has no widget_def.xml, and evil.zip holds
			// an entry whose name climbs two folders up.
			TodayItem(0, 0);
			Zip("weather.zip", "widget_def.xml", "<WidgetDefinition><Widget FriendlyName=\"Weather\" Icon=\"weather.png\" Widget=\"weather.swf\"/>"
				+ "<UniqueID Value=\"weather\" Version=\"1.5\"/><Dimensions Width=\"100\" Height=\"80\" IconLeft=\"2\" IconTop=\"3\"/></WidgetDefinition>",
				"weather.png", "icon", "weather.swf", "movie");
			Zip("empty.zip", "readme.txt", "nothing to install");
			Zip("evil.zip", "widget_def.xml", "<WidgetDefinition/>", "../../evil.txt", "x");
			string widget = null;
			List<string> messages = RunToday((form, flash) => widget = flash.GetVariable("_level0.LoadingWidget"));

			// The string joins icon path, movie path, UniqueID, Width, Height, then IconTop before
			// IconLeft, so 3 precedes 2, and ends with two empty fields.
			Assert.Equal(@"icons\weather.png;widgets\weather.swf;weather;100;80;3;2;;", widget);
			Assert.Equal("movie", File.ReadAllText(Path.Combine(TestApp.Dir, "widgets", "weather.swf")));
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "icons", "weather.png")));
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "installed", "weather.xml")));
			// All three zips leave the install folder, including the two that failed.
			Assert.Empty(Directory.GetFiles(Path.Combine(TestApp.Dir, "install")));
			Assert.False(File.Exists(Path.Combine(TestApp.Dir, "..", "evil.txt")));
			Assert.True(messages.Count == 2, string.Join(" / ", messages));
			Assert.Contains(messages, m => m.StartsWith("Error: Could not find widget_def.xml on ") && m.EndsWith("empty.zip"));
			Assert.Contains(messages, m => m.StartsWith("Error reading ") && m.EndsWith("evil.zip"));

			// With the providers' list unreadable, nothing is imported, and the home screen still shows.
			Zip("later.zip", "readme.txt", "later");
			// A truncated cmd_providers.xml cannot be read, so the import is skipped and later.zip
			// stays in place.
			File.WriteAllText(Path.Combine(TestApp.Dir, "cmd_providers.xml"), "<Providers><Provider");
			messages = RunToday((form, flash) => { });
			Assert.Contains("Error reading cmd_providers.xml", messages);
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "install", "later.zip")));
		}
	}
}
