/*
 * Runs BelteNo.exe end to end through TestApp: each test writes movie lines such as INIT_APP,
 * WDROP or WRITE_REG, then checks what comes back. That includes the SetVariable and TCallFrame
 * lines, the events the test provider records, the native calls in NativeLog, and the files and
 * registry values left behind. Tests that open a second TestApp rely on what the first one saved
 * by the time it was disposed. Dialogs.Answer runs its callback on the window a command opens,
 * while that command's line is still being handled, so the callback's asserts see the open dialog.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace BelteNo.Tests
{
	/// <summary>
	/// What BelteNo.exe does, each case driven by the movie's lines as they come on standard input.
	/// </summary>
	public class BelteNoTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so Reset runs before every test. Settings and
		/// providers added with the static TestApp helpers must come after it in the test body.
		/// </summary>
		public BelteNoTests()
		{
			TestApp.Reset();
		}

		[Fact]
		public void StartSendsWidgetsLayoutAndInitializesProviders()
		{
			TestApp.AddTestProvider();
			TestApp.Setting("BarButtonMarginIncrease", "7");
			using (TestApp app = new TestApp())
			{
				bool initialized = false;
				app.Control.Initialized += delegate { initialized = true; };
				// DownMargin is sent before INIT_APP. With BarButtonMarginIncrease at 7, the start
				// raises it from 26 to 33, the value checked below.
				app.Line("_root.BelteNoAPI.DownMargin=26");
				app.Line("INIT_APP");

				string[] lines = app.Lines;
				// The clock widget's SetVariable must be followed directly by a call of frame 1.
				// The layout is sent later and is followed by frame 2, and the last non-empty line
				// is a call of frame 7, so the order of the start is fixed.
				int widget = Array.IndexOf(lines, @"SetVariable _level0.LoadingWidget=icons\clock.png;widgets\clock.swf;clock;120;60;0;0;;");
				Assert.True(widget >= 0);
				Assert.Equal("TCallFrame _level0/ 1", lines[widget + 1]);
				int layout = Array.IndexOf(lines, "SetVariable _level0.WidgetsLayout=;0");
				Assert.True(layout > widget);
				Assert.Equal("TCallFrame _level0/ 2", lines[layout + 1]);
				Assert.Equal(new[] { "ProviderInitialized\t" }, app.Events);
				Assert.Equal("33", app.Var("_root.BelteNoAPI.DownMargin"));
				// Empty lines are skipped because the output can end with them.
				Assert.Equal("TCallFrame _level0/ 7", lines.Last(l => l != ""));
				Assert.True(initialized);
			}
		}

		[Fact]
		public void StartReportsAWidgetWithAMissingAttribute()
		{
			// Removing Width from the first widget element makes the start show a message naming
			// the missing attribute. It then sends no LoadingWidget line at all.
			TestApp.EditXml("widgets.xml", doc => ((XmlElement)doc.DocumentElement.FirstChild).RemoveAttribute("Width"));
			using (TestApp app = new TestApp())
			{
				app.Line("_root.BelteNoAPI.DownMargin=0");
				string message = Dialogs.Message(() => app.Line("INIT_APP"));
				Assert.StartsWith("Missing Width specification. Line:", message);
				Assert.DoesNotContain(app.Lines, l => l.StartsWith("SetVariable _level0.LoadingWidget="));
			}
		}

		[Fact]
		public void WidgetPlacementChangesTheLayoutAndIsReadBackAtTheNextStart()
		{
			TestApp.AddTestProvider();
			using (TestApp app = new TestApp())
			{
				app.Start();
				// Movie names carry a W suffix that the provider's events drop: clockW is reported
				// as clock.
				app.Line("WDROP clockW,10,20");
				app.Line("WDROP newsW,5,6");
				app.Line("WMOVED clockW,30,40");
				app.Line("WREMOVE newsW");
				// Skip(1) leaves out the ProviderInitialized event raised at the start.
				Assert.Equal(new[] { "Dropped\tclock,10,20", "Dropped\tnews,5,6", "Moved\tclock,30,40", "Closed\tnews" }, app.Events.Skip(1));
			}
			// Disposing the first app saved layout set 0 of layout l[0] as l[0]0.xml.
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "layouts", "l[0]0.xml")));
			using (TestApp app = new TestApp())
			{
				app.Start();
				// Only clockW at its moved place, 30,40, is read back, since newsW was removed.
				// The empty field before ;0 is the background, as BackgroundIsKeptWithTheLayout
				// shows.
				Assert.Equal(";0;clockW;30;40", app.Var("_level0.WidgetsLayout"));
				// A provider's drop is kept with a '.' whatever the culture.
				CultureInfo culture = Thread.CurrentThread.CurrentCulture;
				// de-DE writes decimals with a comma, so a culture-bound format would give 10,5
				// instead of 10.5.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
				try
				{
					app.Control.FSCommandsContainer.DropWidget("clock", 10.5f, 20.25f);
				}
				finally
				{
					Thread.CurrentThread.CurrentCulture = culture;
				}
				float x, y;
				Assert.True(app.Control.FSCommandsContainer.CurrentCoords("clock", out x, out y));
				Assert.Equal(10.5f, x);
				// A provider's drop is sent as name;x;y;-1.
				Assert.Equal("clock;10.5;20.25;-1", app.Var("_level0.LoadingWidget"));
			}
		}

		[Fact]
		public void BarStatusAndWidgetsLockAreKeptAndALockedStartAddsTheLock()
		{
			using (TestApp app = new TestApp())
			{
				app.Start();
				app.Line("BAR_STATUS H");
				app.Line("WIDGETS_LOCK T");
			}
			// AppPath points the config reader at the test folder so that the main config saved by
			// the first app can be read.
			BelteNo.Config.ConfigProvider.AppPath = TestApp.Dir;
			// BAR_STATUS H is kept as BarHideStatus false, and WIDGETS_LOCK T as WidgetsLocked
			// true. The next start sends H back and adds a LOCKW widget at 70,10 to the layout.
			Assert.Equal("false", BelteNo.Config.MainConfigProvider.GetConfig("BarHideStatus"));
			Assert.Equal("true", BelteNo.Config.MainConfigProvider.GetConfig("WidgetsLocked"));
			using (TestApp app = new TestApp())
			{
				app.Start();
				Assert.Equal("H", app.Var("_level0.BarHideStatus"));
				Assert.Equal("true", app.Var("_level0.BelteNoAPI.WidgetsLocked"));
				Assert.Equal(";0;LOCKW;70;10", app.Var("_level0.WidgetsLayout"));
			}
		}

		[Fact]
		public void BackgroundIsKeptWithTheLayout()
		{
			using (TestApp app = new TestApp())
			{
				app.Start();
				app.Line(@"BGCHANGED wallpapers\sea.jpg");
			}
			using (TestApp app = new TestApp())
			{
				app.Start();
				// The background comes first in WidgetsLayout, before the layout set number.
				Assert.Equal(@"wallpapers\sea.jpg;0", app.Var("_level0.WidgetsLayout"));
			}
		}

		[Fact]
		public void SwitchLayoutsSetSavesLoadsAndRaisesLayoutChanged()
		{
			TestApp.AddTestProvider();
			using (TestApp app = new TestApp())
			{
				app.Start();
				app.Line("WDROP clockW,10,20");
				// Switching sets saves the one being left. Switching back to 0 therefore shows
				// clockW at 10,20 again, next to the KLAYOUTW widget that this set now has too.
				app.Line("SWITCH_LAYOUTS_SET 1");
				Assert.Equal(";1;KLAYOUTW;0;0", app.Var("_level0.WidgetsLayout"));
				Assert.Equal("LayoutChanged\t1", app.Events.Last());
				Assert.Equal(1, app.Control.CurrentLayoutSet);
				Assert.True(File.Exists(Path.Combine(TestApp.Dir, "layouts", "l[0]1.xml")));
				// Switching to the set already in use shows the message Same 1 and changes
				// nothing.
				Assert.Equal("Same 1", Dialogs.Message(() => app.Line("SWITCH_LAYOUTS_SET 1")));
				app.Line("SWITCH_LAYOUTS_SET 0");
				Assert.Equal(";0;clockW;10;20;KLAYOUTW;0;0", app.Var("_level0.WidgetsLayout"));
				app.Line("SWITCH_LAYOUTS_SET 1");
			}
			BelteNo.Config.ConfigProvider.AppPath = TestApp.Dir;
			// The set chosen last is kept as CurrentLayout l[1] and is the one loaded at the next
			// start.
			Assert.Equal("l[1]", BelteNo.Config.MainConfigProvider.GetConfig("CurrentLayout"));
			using (TestApp app = new TestApp())
			{
				app.Start();
				Assert.Equal(";1;KLAYOUTW;0;0", app.Var("_level0.WidgetsLayout"));
			}
		}

		[Fact]
		public void AWiderControlAppliesTheLandscapeLayoutAndBack()
		{
			using (TestApp app = new TestApp())
			{
				app.Start();
				app.Line("WDROP clockW,10,20");
				// A client area wider than it is high switches to the landscape layout, which is
				// empty at first. Application.DoEvents lets the resize be handled before the
				// check.
				app.Form.ClientSize = new System.Drawing.Size(320, 240);
				Application.DoEvents();
				Assert.Equal(";0", app.Var("_level0.WidgetsLayout"));
				// This drop lands in the landscape layout. Going back to portrait restores clockW
				// at 10,20 and sends the layout with frame 2.
				app.Line("WDROP clockW,200,20");
				app.Form.ClientSize = new System.Drawing.Size(240, 320);
				Application.DoEvents();
				Assert.Equal(";0;clockW;10;20", app.Var("_level0.WidgetsLayout"));
				Assert.Equal("TCallFrame _level0/ 2", app.Lines.Last(l => l != ""));
			}
		}

		[Fact]
		public void FullScreenAndBackOnTheMainWindow()
		{
			using (TestApp app = new TestApp())
			{
				app.Start();
				// Mark and Since limit the checks to native calls logged after this point.
				long mark = NativeLog.Mark();
				app.Line("FULLSCREEN");
				app.Line("EXIT_FULLSCREEN");
				string log = NativeLog.Since(mark);
				// FULLSCREEN and EXIT_FULLSCREEN each call SHFullScreen on the form's own window
				// handle, each with its own state value.
				Assert.Contains("SHFullScreen hwnd=" + app.Form.Handle + " state=42", log);
				Assert.Contains("SHFullScreen hwnd=" + app.Form.Handle + " state=21", log);
			}
		}

		[Fact]
		public void HapticRunsTheVibratorForTheTimeoutAndStopsIt()
		{
			TestApp.Setting("HapticTimeout", "1000");
			using (TestApp app = new TestApp())
			{
				long mark = NativeLog.Mark();
				app.Start();
				// A line starting with @ switches the vibrator LED on. It is switched off after
				// HapticTimeout, so nothing is off at once but it is off after 1600 ms, well past
				// the 1000 ms.
				app.Line("@ a");
				Assert.Contains("NLedSetDevice id=2 led=1 state=1", NativeLog.Since(mark));
				Assert.DoesNotContain("state=0", NativeLog.Since(mark));
				Thread.Sleep(1600);
				Assert.Contains("NLedSetDevice id=2 led=1 state=0", NativeLog.Since(mark));
				// A start with no timeout runs until Stop, though a timed one was running.
				Vibrator vibrator = new Vibrator();
				vibrator.Start(300);
				vibrator.Start();
				// The mark is taken after both starts, so a state=0 from the earlier 300 ms
				// timeout would show in the 600 ms that follow.
				mark = NativeLog.Mark();
				Thread.Sleep(600);
				Assert.DoesNotContain("state=0", NativeLog.Since(mark));
				vibrator.Dispose();
			}
		}

		[Fact]
		public void LaunchHandsTheFileAndItsArgumentsToTheShell()
		{
			using (TestApp app = new TestApp())
			{
				app.Start();
				long mark = NativeLog.Mark();
				// Everything after the first comma is the parameter string, commas included. For
				// the .txt file the part after the comma is not passed at all.
				app.Line(@"LAUNCH \Windows\tmail.exe,-service SMS,x");
				app.Line(@"LAUNCH \My Documents\notes.txt,ignored");
				string[] log = NativeLog.Since(mark).Split('\n');
				Assert.Contains(@"ShellExecuteEx file=\Windows\tmail.exe parameters=-service SMS,x", log);
				Assert.Contains(@"ShellExecuteEx file=\My Documents\notes.txt parameters=", log);
			}
		}

		[Fact]
		public void FileListAndDirList()
		{
			// The scratch folder holds two subfolders and three files for the listing commands.
			string dir = TestApp.Scratch("list");
			Directory.CreateDirectory(Path.Combine(dir, "sub"));
			Directory.CreateDirectory(Path.Combine(dir, "other"));
			foreach (string f in new[] { "a.xml", "b.txt", "c.png" })
				File.WriteAllText(Path.Combine(dir, f), "");
			using (TestApp app = new TestApp())
			{
				app.Start();
				// FILELIST takes folder, variable and an optional |-separated pattern list.
				// Matches come back as full paths joined by commas, here a.xml then b.txt. With no
				// pattern, all three files are listed.
				app.Line("FILELIST " + dir + ",files,*.xml|*.txt");
				Assert.Equal(Path.Combine(dir, "a.xml") + "," + Path.Combine(dir, "b.txt"), app.Var("files"));
				app.Line("FILELIST " + dir + ",all");
				Assert.Equal(3, app.Var("all").Split(',').Length);
				// DIRLIST works the same on subfolders: s* keeps only sub, and with no pattern
				// both folders are listed.
				app.Line("DIRLIST " + dir + ",dirs,s*");
				Assert.Equal(Path.Combine(dir, "sub"), app.Var("dirs"));
				app.Line("DIRLIST " + dir + ",alldirs");
				Assert.Equal(2, app.Var("alldirs").Split(',').Length);
			}
		}

		[Fact]
		public void RegistryReadAndWriteOnEveryKindAndRoot()
		{
			// Each value is created here with its own kind so the writes below go into existing
			// values: 42 into a DWord, 8589934592 (above the DWord range) into a QWord, and the
			// hex text 1aFF into binary as bytes 0x1a and 0xff.
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\BelteNoTests"))
			{
				key.SetValue("Name", "old");
				key.SetValue("Count", 1, Microsoft.Win32.RegistryValueKind.DWord);
				key.SetValue("Big", 1L, Microsoft.Win32.RegistryValueKind.QWord);
				key.SetValue("Bytes", new byte[] { 0 }, Microsoft.Win32.RegistryValueKind.Binary);
			}
			using (TestApp app = new TestApp())
			{
				app.Start();
				app.Line(@"WRITE_REG HKCU\Software\BelteNoTests,Name,new");
				app.Line(@"WRITE_REG HKEY_CURRENT_USER\Software\BelteNoTests,Count,42");
				app.Line(@"WRITE_REG HKCU\Software\BelteNoTests,Big,8589934592");
				app.Line(@"WRITE_REG HKCU\Software\BelteNoTests,Bytes,1aFF");
				// value=7 sets a movie variable, and WRITE_REG_VAR writes that variable's value
				// instead of literal text.
				app.Line("value=7");
				app.Line(@"WRITE_REG_VAR HKCU\Software\BelteNoTests,Count,value");
				app.Line(@"READ_REG HKEY_CURRENT_USER\Software\BelteNoTests,Name,name");
				app.Line(@"READ_REG HKCU\Software\BelteNoTests,Count,count");
				app.Line(@"READ_REG HKCU\Software\BelteNoTests,Big,big");
				// An unknown root such as HKXX reads back as an empty variable.
				app.Line(@"READ_REG HKXX\Software\BelteNoTests,Name,unknown");
				app.Line(@"WRITE_REG HKXX\Software\BelteNoTests,Name,lost");
				Assert.Equal("new", app.Var("name"));
				Assert.Equal("7", app.Var("count"));
				Assert.Equal("8589934592", app.Var("big"));
				Assert.Equal("", app.Var("unknown"));
			}
			Assert.Equal(new byte[] { 0x1a, 0xff }, (byte[])Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\BelteNoTests", "Bytes", null));
		}

		[Fact]
		public void ConfigSaveLoadAndRemove()
		{
			string file = TestApp.Scratch("widget.xml");
			using (TestApp app = new TestApp())
			{
				app.Start();
				// Everything after the key is the value, commas included: City becomes
				// Oslo,Norway. The value 0150 keeps its leading zero.
				app.Line("SAVE_CONFIG " + file + ",City,Oslo,Norway");
				app.Line("SAVE_CONFIG " + file + ",Empty,");
				app.Line("SAVE_CONFIG " + file + ",Zip,0150");
				app.Line("LOAD_CONFIG " + file + ",city,city");
				// LOAD_CONFIGM reads |-separated keys and joins their values with |. A missing key
				// gives an empty part, as in Oslo,Norway||0150.
				app.Line("LOAD_CONFIGM " + file + ",City|Missing|Zip,all");
				app.Line("REMOVE_CONFIG " + file + ",City");
				app.Line("LOAD_CONFIG " + file + ",City,removed");
				// Reading or removing in a file that does not exist gives an empty value and does
				// not create the file.
				app.Line("LOAD_CONFIG " + TestApp.Scratch("none.xml") + ",City,nofile");
				app.Line("REMOVE_CONFIG " + TestApp.Scratch("none.xml") + ",City");
				Assert.Equal("Oslo,Norway", app.Var("city"));
				Assert.Equal("Oslo,Norway||0150", app.Var("all"));
				Assert.Equal("", app.Var("removed"));
				Assert.Equal("", app.Var("nofile"));
				Assert.False(File.Exists(TestApp.Scratch("none.xml")));
			}
			// A key saved with nothing after its comma reads back as an empty string.
			Assert.Equal("", BelteNo.Config.ConfigProvider.GetConfig(file, "Empty"));
		}

		/// <summary>
		/// Reads KListControl's private m_items field by reflection and returns each item's text in
		/// order. Renaming that field breaks every test that uses this.
		/// </summary>
		private static string[] Entries(KListControl list)
		{
			return ((System.Collections.IEnumerable)typeof(KListControl).GetField("m_items", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list))
				.Cast<KListControl.IKListItem>().Select(i => i.Text).ToArray();
		}

		[Fact]
		public void BrowseFilesListsFoldersFirstGoesUpAndReturnsTheTappedFile()
		{
			string dir = TestApp.Scratch("browse");
			Directory.CreateDirectory(Path.Combine(dir, "folder"));
			File.WriteAllText(Path.Combine(dir, "folder", "inner.txt"), "");
			// The files are written out of name order, and skip.png matches neither pattern, to
			// show the list's sorting and filtering.
			File.WriteAllText(Path.Combine(dir, "b.xml"), "");
			File.WriteAllText(Path.Combine(dir, "a.txt"), "");
			File.WriteAllText(Path.Combine(dir, "skip.png"), "");
			string[] listed = null, inFolder = null, up = null, root = null;
			using (TestApp app = new TestApp())
			{
				app.Start();
				string line = "BROWSE_FILES " + dir + ",*.xml|*.txt,file";
				Dialogs.Answer(() => app.Line(line), dialog =>
				{
					KListControl list = Dialogs.Find<KListControl>(dialog);
					listed = Entries(list);
					// Rows are ItemHeight apart, so y = 2 × ItemHeight + 5 hits the third row,
					// a.txt. The order checked below is the up entry ..., then folders, then
					// matching files by name.
					Dialogs.Tap(list, 5, 2 * list.ItemHeight + 5);
				});
				Assert.Equal(new[] { "...", "folder\\", "a.txt", "b.xml" }, listed);
				Assert.Equal(Path.Combine(dir, "a.txt"), app.Var("file"));
				Dialogs.Answer(() => app.Line(line), dialog =>
				{
					KListControl list = Dialogs.Find<KListControl>(dialog);
					// Row 1 opens folder, which lists only its up entry and inner.txt. Row 0 goes
					// back up, and row 3 is then b.xml.
					Dialogs.Tap(list, 5, list.ItemHeight + 5);
					inFolder = Entries(list);
					Dialogs.Tap(list, 5, 5);
					Dialogs.Tap(list, 5, 3 * list.ItemHeight + 5);
				});
				Assert.Equal(new[] { "...", "inner.txt" }, inFolder);
				Assert.Equal(Path.Combine(dir, "b.xml"), app.Var("file"));
				// A start written with \, as the movie builds it from BasePath, goes up to the root.
				Dialogs.Answer(() => app.Line("BROWSE_FILES " + dir + "\\folder\\,*.xml|*.txt,file"), dialog =>
				{
					KListControl list = Dialogs.Find<KListControl>(dialog);
					Dialogs.Tap(list, 5, 5);
					up = Entries(list);
					// The up entry is tapped until the first entry is no longer ..., at most 30
					// times, so the loop ends at the top of the file system.
					for (int i = 0; i < 30 && Entries(list)[0] == "..."; i++)
						Dialogs.Tap(list, 5, 5);
					root = Entries(list);
					Dialogs.Menu(dialog, "Cancel");
				});
				Assert.Equal(listed, up);
				Assert.NotEmpty(root);
				// No top entry is the up entry, and none contains a separator other than a
				// trailing \.
				Assert.DoesNotContain(root, e => e == "..." || e.TrimEnd('\\').Contains(Path.DirectorySeparatorChar));
				// Cancel empties the variable even though a file was chosen earlier.
				Assert.Equal("", app.Var("file"));
			}
		}

		[Fact]
		public void TextInputAndListInputWithOkAndCancel()
		{
			string config = TestApp.Scratch("colors.xml");
			// The choices are saved before the app starts so that LIST_INPUT can read them from
			// this file.
			BelteNo.Config.ConfigProvider.SaveConfig(config, "Choices", "Red|Blue");
			using (TestApp app = new TestApp())
			{
				app.Start();
				Dialogs.Answer(() => app.Line("TEXT_INPUT Your name:,name"), dialog =>
				{
					Assert.Equal("Your name:", Dialogs.Find<Label>(dialog).Text);
					Dialogs.Find<TextBox>(dialog).Text = "Anna";
					Dialogs.Menu(dialog, "Ok");
				});
				Assert.Equal("Anna", app.Var("name"));
				Dialogs.Answer(() => app.Line("TEXT_INPUT Your name:,name"), dialog =>
				{
					Dialogs.Find<TextBox>(dialog).Text = "Bob";
					Dialogs.Menu(dialog, "Cancel");
				});
				// Cancel empties the variable, and the typed text is not returned.
				Assert.Equal("", app.Var("name"));

				// LIST_INPUT takes text, items, variable and a flag. With false, the picked item's
				// text is returned.
				Dialogs.Answer(() => app.Line("LIST_INPUT Pick,Red|Green,color,false"), dialog =>
				{
					Dialogs.Find<ComboBox>(dialog).SelectedIndex = 1;
					Dialogs.Menu(dialog, "Ok");
				});
				Assert.Equal("Green", app.Var("color"));
				// With true, the items come as text|value pairs: Red|1|Green|2 shows Red and
				// Green, and picking Green returns 2.
				Dialogs.Answer(() => app.Line("LIST_INPUT Pick,Red|1|Green|2,color,true"), dialog =>
				{
					Assert.Equal(new[] { "Red", "Green" }, Dialogs.Find<ComboBox>(dialog).Items.Cast<object>().Select(o => o.ToString()));
					Dialogs.Find<ComboBox>(dialog).SelectedIndex = 1;
					Dialogs.Menu(dialog, "Ok");
				});
				Assert.Equal("2", app.Var("color"));
				// A fifth argument true reads the items from file|key in a config file. The key is
				// found regardless of case: choices finds Choices.
				Dialogs.Answer(() => app.Line("LIST_INPUT Pick," + config + "|choices,color,false,true"), dialog =>
				{
					Dialogs.Find<ComboBox>(dialog).SelectedIndex = 1;
					Dialogs.Menu(dialog, "Ok");
				});
				Assert.Equal("Blue", app.Var("color"));
				Dialogs.Answer(() => app.Line("LIST_INPUT Pick,Red|Green,color,false"), dialog =>
				{
					Dialogs.Find<ComboBox>(dialog).SelectedIndex = 0;
					Dialogs.Menu(dialog, "Cancel");
				});
				Assert.Equal("", app.Var("color"));
			}
		}

		[Fact]
		public void OtherCommandsGoToTheirProviderOrGiveNoHandler()
		{
			// A command the app does not know goes to the provider that registered it. The
			// provider's event shows the arguments followed by caller, the thread the command ran
			// on.
			TestApp.AddTestProvider();
			using (TestApp app = new TestApp())
			{
				app.Start();
				app.Line("TEST_CMD a,b");
				Assert.Equal("TEST_CMD\ta,b,caller", app.Events.Last());
				// A command that no provider handles shows NO HANDLER with the command's name.
				Assert.Equal("NO HANDLER: NOBODY_CMD", Dialogs.Message(() => app.Line("NOBODY_CMD x")));
			}
		}

		[Fact]
		public void MultithreadedCommandsRunOnTheThreadPool()
		{
			TestApp.AddTestProvider();
			// With Multithreaded true, the command runs on FEThreadPool and the event ends with
			// pool.
			TestApp.Setting("Multithreaded", "true");
			// Every closed control disposes the shared pool; the program has one control a run.
			typeof(FEThreadPool).TypeInitializer.Invoke(null, null);
			using (TestApp app = new TestApp())
			{
				app.Start();
				app.Line("TEST_CMD a");
				// Waits up to 100 × 50 ms for the pooled command to finish.
				for (int i = 0; i < 100 && app.Events.Last() != "TEST_CMD\ta,pool"; i++)
					Thread.Sleep(50);
				Assert.Equal("TEST_CMD\ta,pool", app.Events.Last());
			}
		}
	}
}
