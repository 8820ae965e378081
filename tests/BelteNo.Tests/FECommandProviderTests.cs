/*
 * Runs FECommandProvider's commands inside BelteNo.exe through TestApp, against resources each
 * test controls. Web reads go to a LocalServer, the contact, appointment and task store is written
 * to pim.xml, and incoming messages are files moved into sms_inbox. System state, the sound
 * profile and watched keys are registry values. Each test writes movie lines and checks the
 * variables, events, standard-error lines and native log that come back. Changes that arrive by
 * polling are waited for with Eventually, and the absence of one is checked after a fixed sleep.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelteNo.Config;
using Microsoft.Win32;
using Microsoft.WindowsMobile.Status;
using Xunit;

namespace BelteNo.Tests
{
	/// <summary>
	/// A web server on 127.0.0.1 that answers each path with its text.
	/// </summary>
	public class LocalServer : IDisposable
	{
		private HttpListener listener = new HttpListener();
		public Dictionary<string, string> Pages = new Dictionary<string, string>();
		public string Address;

		public LocalServer()
		{
			// The port is 18000 plus the process id modulo 10000, so it is always between 18000
			// and 27999. For example, id 4321 gives 22321.
			int port = 18000 + System.Diagnostics.Process.GetCurrentProcess().Id % 10000;
			Address = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(Address);
			listener.Start();
			// Serve runs on a background thread so that it does not keep the test process alive.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					// GetContext throws once Dispose has closed the listener, and that ends the
					// loop.
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				string page;
				// Pages is keyed by path plus query, so /cities?country=NO is one entry. Unknown
				// paths get 404 with an empty body.
				context.Response.StatusCode = Pages.TryGetValue(context.Request.Url.PathAndQuery, out page) ? 200 : 404;
				byte[] body = Encoding.UTF8.GetBytes(page ?? "");
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}

	/// <summary>
	/// FECommandProvider as BelteNo.exe loads it from cmd_providers.xml, its commands given as the
	/// movie's lines.
	/// </summary>
	public class FECommandProviderTests
	{
		public FECommandProviderTests()
		{
			TestApp.Reset();
			// Each test starts with an sms_inbox folder, no store file and an unread SMS count of
			// 0 in the system-state key.
			Directory.CreateDirectory(Path.Combine(TestApp.Dir, "sms_inbox"));
			File.Delete(Path.Combine(TestApp.Dir, "pim.xml"));
			Registry.SetValue(SystemState.StateKey, "MessagingSmsUnread", 0, RegistryValueKind.DWord);
		}

		/// <summary>
		/// Checks the condition up to tries times, 100 ms apart, running Application.DoEvents so
		/// that work posted to the form gets handled. 40 tries wait about 4 s, and the final check
		/// decides the result.
		/// </summary>
		private static bool Eventually(Func<bool> condition, int tries = 40)
		{
			for (int i = 0; i < tries && !condition(); i++)
			{
				Thread.Sleep(100);
				Application.DoEvents();
			}
			return condition();
		}

		private static string Iso(DateTime date)
		{
			// The s pattern gives sortable dates such as 2030-01-01T10:00:00, the form used in
			// pim.xml.
			return date.ToString("s");
		}

		private static void Pim(string contacts, string appointments, string tasks)
		{
			File.WriteAllText(Path.Combine(TestApp.Dir, "pim.xml"), "<Pim><Contacts>" + contacts + "</Contacts><Appointments>" + appointments
				+ "</Appointments><Tasks>" + tasks + "</Tasks></Pim>");
		}

		/// <summary>
		/// Contact 1 has every phone field and a picture under icons.
		/// </summary>
		private const string Anna = "<Contact Oid=\"1\" FileAs=\"Anna Berg\" Mobile=\"+4790000001\" Home=\"22000001\" Business=\"23000001\" Business2=\"23000002\" Picture=\"icons\\anna.jpg\"/>";
		/// <summary>
		/// Contact 2 has only a second home number, no mobile and no picture.
		/// </summary>
		private const string Ole = "<Contact Oid=\"2\" FileAs=\"Ole Dahl\" Home2=\"22000002\"/>";

		[Fact]
		public void UrlAndFeedAreReadFromTheServerAndAFailureGivesItsMessage()
		{
			using (LocalServer server = new LocalServer())
			using (TestApp app = new TestApp())
			{
				server.Pages["/page"] = "hello";
				server.Pages["/feed"] = "<rss><channel><title>News</title><item><title>A</title><link>http://a</link></item><item><title>B</title><link>http://b</link></item></channel></rss>";
				app.Start();
				// GET_URL and GET_RSSFEED take url|variable. The feed comes back as each item's
				// title and link, each field after a |.
				app.Line("GET_URL " + server.Address + "page|page");
				app.Line("GET_RSSFEED " + server.Address + "feed|feed");
				Assert.Equal("hello", app.Var("page"));
				Assert.Equal("|A|http://a|B|http://b", app.Var("feed"));
				// A missing page, or a page that is not a feed, shows a message and empties the
				// variable.
				Assert.NotNull(Dialogs.Message(() => app.Line("GET_URL " + server.Address + "missing|page")));
				Assert.Equal("", app.Var("page"));
				Assert.NotNull(Dialogs.Message(() => app.Line("GET_RSSFEED " + server.Address + "page|feed")));
				Assert.Equal("", app.Var("feed"));
			}
		}

		[Fact]
		public void AppointmentsAndTasksAreListedFromTheStore()
		{
			DateTime today = DateTime.Today;
			Pim("", "<Appointment Oid=\"10\" Subject=\"Later\" Start=\"" + Iso(today.AddDays(3)) + "\"/><Appointment Oid=\"11\" Subject=\"Past\" Start=\"" + Iso(today.AddDays(-3)) + "\"/>"
				+ "<Appointment Oid=\"12\" Subject=\"Soon\" Start=\"" + Iso(today.AddDays(1).AddHours(9)) + "\"/><Appointment Oid=\"13\" Subject=\"Last\" Start=\"" + Iso(today.AddDays(9)) + "\"/>",
				"<Task Oid=\"20\" Subject=\"Late\" StartDate=\"" + Iso(today.AddDays(-9)) + "\" DueDate=\"" + Iso(today.AddDays(-2)) + "\" Complete=\"false\"/>"
				+ "<Task Oid=\"21\" Subject=\"Now\" StartDate=\"" + Iso(today.AddDays(-10)) + "\" DueDate=\"" + Iso(today) + "\" Complete=\"false\"/>"
				+ "<Task Oid=\"22\" Subject=\"Done\" StartDate=\"" + Iso(today) + "\" DueDate=\"" + Iso(today) + "\" Complete=\"true\"/>"
				+ "<Task Oid=\"23\" Subject=\"Future\" StartDate=\"" + Iso(today) + "\" DueDate=\"" + Iso(today.AddDays(5)) + "\" Complete=\"false\"/>");
			using (TestApp app = new TestApp())
			{
				app.Start();
				// GET_APPOINTMENTS takes variable, count and an optional format. Only appointments
				// from today on are listed, the earliest first, up to count: Past and the third
				// one, Last, are left out. With no format, dates use MM/dd/yyyy.
				app.Line("GET_APPOINTMENTS next,2");
				app.Line("GET_APPOINTMENTS when,1,yyyy-MM-dd HH:mm");
				// In the listings below, completed tasks never appear, and all lists Late then
				// Now, each with start and due date. Overdued keeps only Late, due two days ago,
				// and today starts with Now.
				app.Line("GET_TASKS all,all");
				app.Line("GET_TASKS late,overdued,dd.MM");
				app.Line("GET_TASKS now,today");
				// With the fourth argument true, tasks are sorted by start date, so Now, started
				// 10 days ago, comes before Late, started 9 days ago.
				app.Line("GET_TASKS bystart,all,dd,true");
				Assert.Equal("|Soon|" + today.AddDays(1).ToString("MM/dd/yyyy") + "|Later|" + today.AddDays(3).ToString("MM/dd/yyyy"), app.Var("next"));
				Assert.Equal("|Soon|" + today.AddDays(1).AddHours(9).ToString("yyyy-MM-dd HH:mm"), app.Var("when"));
				Assert.Equal("|Late|" + today.AddDays(-9).ToString("MM/dd/yyyy") + "|" + today.AddDays(-2).ToString("MM/dd/yyyy")
					+ "|Now|" + today.AddDays(-10).ToString("MM/dd/yyyy") + "|" + today.ToString("MM/dd/yyyy"), app.Var("all"));
				Assert.Equal("|Late|" + today.AddDays(-9).ToString("dd.MM") + "|" + today.AddDays(-2).ToString("dd.MM"), app.Var("late"));
				Assert.StartsWith("|Now|", app.Var("now"));
				Assert.Equal("|Now|" + today.AddDays(-10).ToString("dd") + "|" + today.ToString("dd") + "|Late|" + today.AddDays(-9).ToString("dd") + "|" + today.AddDays(-2).ToString("dd"), app.Var("bystart"));

				// The store is read as it is now, with nothing subscribed.
				Pim("", "<Appointment Oid=\"14\" Subject=\"Added\" Start=\"" + Iso(today.AddDays(2)) + "\"/>", "");
				// The store is rewritten with no tasks left, so the task variable is just a single
				// |.
				app.Line("GET_APPOINTMENTS next,2");
				app.Line("GET_TASKS all,all");
				Assert.Equal("|Added|" + today.AddDays(2).ToString("MM/dd/yyyy"), app.Var("next"));
				Assert.Equal("|", app.Var("all"));
			}
		}

		[Fact]
		public void FolderChangesReachTheMovieWhileSubscribed()
		{
			Pim(Anna, "", "");
			using (TestApp app = new TestApp())
			{
				app.Start();
				string[] folders = { "Contacts", "Appointments", "Tasks" };
				string[] parts = { Anna, "", "" };
				string[] added = { Ole, "<Appointment Oid=\"10\" Subject=\"A\" Start=\"2030-01-01T10:00:00\"/>", "<Task Oid=\"20\" Subject=\"T\" StartDate=\"2030-01-01\" DueDate=\"2030-01-02\" Complete=\"false\"/>" };
				for (int i = 0; i < 3; i++)
				{
					// Each folder is subscribed alone and changed once. The count check shows that
					// each change raised exactly one FolderChanged event with Reset before the
					// folder is unsubscribed.
					app.Line("POOM_EVENT_SUSC " + folders[i]);
					parts[i] += added[i];
					Pim(parts[0], parts[1], parts[2]);
					Assert.True(Eventually(() => app.Events.Contains(folders[i] + "Changed\tReset")), folders[i]);
					Assert.Equal(i + 1, app.Events.Length);
					app.Line("POOM_EVENT_UNSUSC " + folders[i]);
				}
				int seen = app.Events.Length;
				// With every folder unsubscribed, a store change raises nothing within 800 ms.
				Pim(Anna, "", "");
				Thread.Sleep(800);
				Assert.Equal(seen, app.Events.Length);
				Assert.Equal("POOM_EVENT_SUSC: Invalid Folder", Dialogs.Message(() => app.Line("POOM_EVENT_SUSC Notes")));
			}
		}

		[Fact]
		public void ContactsAreReadCalledAndMessaged()
		{
			Pim(Anna + Ole, "", "");
			// The 64×48 picture is what contact 1's Picture attribute points to.
			using (Bitmap picture = new Bitmap(64, 48))
				picture.Save(Path.Combine(TestApp.Dir, "icons", "anna.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
			string image = TestApp.Scratch("contact.jpg");
			// The movie builds the file's name from BasePath, with \.
			string asked = TestApp.Dir + "\\scratch\\contact.jpg";
			using (TestApp app = new TestApp())
			{
				app.Start();
				app.Line("CONTACT_INFO 1,info");
				// CONTACT_INFO gives mobile|home|business, where the two business numbers are
				// joined with nothing between them.
				Assert.Equal("+4790000001|22000001|2300000123000002", app.Var("info"));
				// CONTACT_IMG takes oid, file, variable, width and height. It adds true once the
				// picture is written to the file, here resized to 32×32.
				app.Line("CONTACT_IMG 1," + asked + ",img,32,32,false");
				Assert.Equal("+4790000001|22000001|2300000123000002|true", app.Var("img"));
				using (Bitmap saved = new Bitmap(image))
					Assert.Equal(new Size(32, 32), saved.Size);
				app.Line("CONTACT_IMG 2," + asked + ",img,32,32,false");
				// Contact 2 gives its second home number as home, empty mobile and business, and
				// false since it has no picture.
				Assert.Equal("|22000002||false", app.Var("img"));

				Dialogs.Answer(() => app.Line("SELECT_EXISTING_CONTACT chosen"), dialog =>
				{
					// SELECT_EXISTING_CONTACT lists the contacts, and picking row 1 returns
					// FileAs|Oid of the second one.
					Dialogs.Find<ListBox>(dialog).SelectedIndex = 1;
					Dialogs.Menu(dialog, "Select");
				});
				Assert.Equal("Ole Dahl|2", app.Var("chosen"));
				Dialogs.Answer(() => app.Line("SELECT_EXISTING_CONTACT chosen"), dialog => Dialogs.Menu(dialog, "Cancel"));
				Assert.Equal("", app.Var("chosen"));

				// CALL NUM dials the number given. CALL OID dials the named field of a contact,
				// and contact 2 has no mobile, so only two Talk lines appear.
				app.Line("CALL NUM,5551234");
				app.Line("CALL OID,1,BUSINESS2");
				app.Line("CALL OID,2,MOBILE");
				app.Line("COMPOSE_CONTACT_MESSAGE 1");
				app.Line("COMPOSE_NUM_MESSAGE 5551234");
				app.Line("OPEN_SMS");
				// Phone and messaging calls show as lines on the app's standard error and are
				// checked in order. Blank lines are dropped.
				Assert.Equal(new[] { "Phone.Talk number=5551234 prompt=False", "Phone.Talk number=23000002 prompt=False",
					"MessagingApplication.DisplayComposeForm account=SMS to=+4790000001", "MessagingApplication.DisplayComposeForm account=SMS to=5551234",
					"MessagingApplication.SwitchToAccount account=SMS" },
					app.Error.ToString().Replace("\r", "").Split('\n').Where(l => l != ""));
				Pim(Anna.Replace("+4790000001", "+4790000009") + Ole, "", "");
				app.Line("CONTACT_INFO 1,info");
				// The contact is read from the store as it is now, so the changed mobile comes
				// back.
				Assert.Equal("+4790000009|22000001|2300000123000002", app.Var("info"));
			}
		}

		private static void Sms(string name, string sender, string text)
		{
			// The message, sender line then text, is written in scratch and then moved, so
			// sms_inbox never holds a half-written file.
			File.WriteAllText(TestApp.Scratch(name), sender + "\n" + text);
			File.Move(TestApp.Scratch(name), Path.Combine(TestApp.Dir, "sms_inbox", name + ".txt"));
		}

		[Fact]
		public void AnIncomingSmsDropsTheSmsWidgetThenRaisesSmsArrived()
		{
			string common = Path.Combine(TestApp.Dir, "cfg", "common.xml");
			using (TestApp app = new TestApp())
			{
				app.Start();
				Sms("0", "Anna", "Not shown");
				Thread.Sleep(600);
				// While SMSINFO_Show is not yet on, a message drops no SMS widget.
				Assert.DoesNotContain(app.Lines, l => l.StartsWith("SetVariable _level0.LoadingWidget=SMSINFO"));
				// SMSINFO_OPENED x;y turns SMSINFO_Show on. The next message then drops SMSINFO at
				// 50;60 with -1.
				app.Line("SMSINFO_OPENED 50;60");
				Assert.Equal("true", ConfigProvider.GetConfig(common, "SMSINFO_Show"));
				Sms("1", "Anna", "Hello");
				Assert.True(Eventually(() => app.Lines.Contains("SetVariable _level0.LoadingWidget=SMSINFO;50;60;-1")));
				Sms("2", "Anna", "Again");
				// A second message from the same sender shows the sender with (2). Each event ends
				// with # followed by the text.
				Assert.True(Eventually(() => app.Events.Any(e => e.StartsWith("SMS_ARRIVED\tAnna(2)|") && e.EndsWith("#Again"))), string.Join(" / ", app.Events));
				Sms("3", "Ole", "Hi");
				Assert.True(Eventually(() => app.Events.Any(e => e.StartsWith("SMS_ARRIVED\tOle|") && e.EndsWith("#Hi"))));

				app.Line("SMSINFO_MOVED 70.5;80");
				// SMSINFO_MOVED keeps the place as given, decimals included.
				Assert.Equal("70.5;80", ConfigProvider.GetConfig(common, "SMSINFO_LastPos"));
				// Setting the unread count back to 0 sends SMSINFO with no place.
				Registry.SetValue(SystemState.StateKey, "MessagingSmsUnread", 0, RegistryValueKind.DWord);
				Assert.True(Eventually(() => app.Lines.Contains("SetVariable _level0.LoadingWidget=SMSINFO")));
				app.Line("SMSINFO_HIDE");
				Assert.Equal("false", ConfigProvider.GetConfig(common, "SMSINFO_Show"));
			}
		}

		[Fact]
		public void PlayerStatusAndCommands()
		{
			// A shortcut to the player in the app folder, in the text form that EXTRACT_ICON also
			// reads.
			File.WriteAllText(Path.Combine(TestApp.Dir, "s2p.lnk"), "20#\"\\Program Files\\S2P\\s2p.exe\"");
			using (TestApp app = new TestApp())
			{
				app.Start();
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\SampleDev\S2P", false);
				app.Line("S2P_STATUS s2p");
				// With no player key, S2P_STATUS gives 1. With Status 0 and a title, it gives the
				// status followed by the title, 0Song.
				Assert.Equal("1", app.Var("s2p"));
				Registry.SetValue(@"HKEY_CURRENT_USER\Software\SampleDev\S2P", "Status", 0, RegistryValueKind.DWord);
				Registry.SetValue(@"HKEY_CURRENT_USER\Software\SampleDev\S2P", "CurrentTitle", "Song");
				app.Line("S2P_STATUS s2p");
				Assert.Equal("0Song", app.Var("s2p"));
				long mark = NativeLog.Mark();
				app.Line("S2P_COMMAND Play");
				app.Line("S2P_COMMAND Next");
				string log = NativeLog.Since(mark);
				// Player commands go through the shortcut in the app folder with ShellExecuteEx.
				Assert.Contains("ShellExecuteEx file=" + TestApp.Dir + "\\s2p.lnk parameters=", log);
			}
		}

		[Fact]
		public void DeleteFileStaysInsideTheAppFolderAndIconsAreExtracted()
		{
			string inside = TestApp.Scratch("old.txt");
			string outside = Path.Combine(Path.GetTempPath(), "belteno-outside.txt");
			File.WriteAllText(inside, "");
			File.WriteAllText(outside, "");
			string exe = TestApp.Scratch("tool.exe");
			File.Copy(typeof(TestApp).Assembly.Location, exe);
			File.WriteAllText(TestApp.Scratch("tool.lnk"), "18#\"" + exe + "\" -a");
			File.WriteAllText(TestApp.Scratch("doc.lnk"), "18#" + TestApp.Scratch("notes.txt"));
			File.WriteAllText(TestApp.Scratch("macro.mscr"), "");
			string jpg = TestApp.Scratch("icon.jpg");
			using (TestApp app = new TestApp())
			{
				app.Start();
				app.Line("DELETE_FILE " + inside);
				// DELETE_FILE removes only files inside the app folder. A temp file named
				// directly, or reached from the folder with .., is kept.
				app.Line("DELETE_FILE " + outside);
				app.Line("DELETE_FILE " + TestApp.Dir + "/../" + Path.GetFileName(outside));
				Assert.False(File.Exists(inside));
				Assert.True(File.Exists(outside));

				// EXTRACT_ICON takes file, target, variable and a flag. The exe's icon is saved at
				// 32×32, and the pixel check expects a mostly red centre.
				app.Line("EXTRACT_ICON " + exe + "," + TestApp.Dir + "\\scratch\\icon.jpg,icon,false");
				Assert.Equal("true", app.Var("icon"));
				using (Bitmap saved = new Bitmap(jpg))
				{
					Assert.Equal(new Size(32, 32), saved.Size);
					Assert.True(saved.GetPixel(16, 16).R > 200 && saved.GetPixel(16, 16).G < 60);
				}
				// With a fifth argument false, the icon is saved at 16×16. A shortcut gives the
				// icon of the exe it names.
				app.Line("EXTRACT_ICON " + TestApp.Scratch("tool.lnk") + "," + jpg + ",small,false,false");
				Assert.Equal("true", app.Var("small"));
				using (Bitmap saved = new Bitmap(jpg))
					Assert.Equal(new Size(16, 16), saved.Size);
				app.Line("EXTRACT_ICON " + TestApp.Scratch("doc.lnk") + "," + jpg + ",doc,false");
				app.Line("EXTRACT_ICON " + TestApp.Scratch("macro.mscr") + "," + jpg + ",macro,false");
				app.Line("EXTRACT_ICON " + Path.Combine(TestApp.Dir, "BelteNo.exe") + "," + jpg + ",none,false");
				// Where no icon is extracted, the variable gets a kind instead: lnk for a shortcut
				// to a document, and exe for the script and for BelteNo.exe.
				Assert.Equal("lnk", app.Var("doc"));
				Assert.Equal("exe", app.Var("macro"));
				Assert.Equal("exe", app.Var("none"));
			}
			File.Delete(outside);
		}

		private static Action<Form> Region(string country, Action<Form> then)
		{
			return dialog =>
			{
				// Any window other than RegionInfoSelect is a question or message. It is answered
				// with Yes where that button exists, or else closed, so the region steps run only
				// in the region window.
				if (dialog.GetType().Name != "RegionInfoSelect")
				{
					Button yes = dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Yes");
					if (yes != null)
						yes.PerformClick();
					else
						dialog.Close();
					return;
				}
				Choose(dialog, country);
				then(dialog);
			};
		}

		private static void Choose(Form dialog, string country)
		{
			ComboBox countries = dialog.Controls.OfType<ComboBox>().Single(c => c.Name == "CboCountry");
			// The country is chosen by its shown text. An unknown name gives -1 from FindIndex,
			// which clears the selection.
			countries.SelectedIndex = countries.Items.Cast<ListItem>().ToList().FindIndex(i => i.Text == country);
		}

		[Fact]
		public void RegionIsChosenFromTheDownloadedCitiesAndKept()
		{
			string location = Path.Combine(TestApp.Dir, "cfg", "location.xml");
			using (LocalServer server = new LocalServer())
			using (TestApp app = new TestApp())
			{
				server.Pages["/cities?country=NO"] = "{code: \"NO\",cities: [{name: \"Oslo\",lat: 59950000,lon: 10750000},{name: \"Mo i Rana\",lat: 66310000,lon: 14140000}]}";
				server.Pages["/cities?country=DK"] = "{code: \"DK\",cities: []}";
				// The country's code is added to CitiesUrl, giving the paths the server answers
				// above.
				ConfigProvider.SaveConfig(location, "CitiesUrl", server.Address + "cities?country=");
				app.Start();
				Dialogs.Answer(() => app.Line("SET_REGION region"), Region("Norway", dialog =>
				{
					ComboBox cities = dialog.Controls.OfType<ComboBox>().Single(c => c.Name == "CboCity");
					Assert.Equal(new[] { "Oslo", "Mo i Rana" }, cities.Items.Cast<ListItem>().Select(i => i.Text));
					cities.SelectedIndex = 1;
					Dialogs.Press(dialog, "OK");
				}));
				// The chosen city is returned and kept as city,country, with spaces written as +.
				Assert.Equal("Mo+i+Rana,Norway", app.Var("region"));
				Assert.Equal("Mo+i+Rana,Norway", ConfigProvider.GetConfig(location, "loc"));

				// Cancel keeps the region saved before.
				Dialogs.Answer(() => app.Line("SET_REGION region"), Region("Denmark", dialog => Dialogs.Press(dialog, "Cancel")));
				Assert.Equal("Mo+i+Rana,Norway", ConfigProvider.GetConfig(location, "loc"));
				// A country whose cities could not be read has no city to keep. The steps run after the
				// timer's tick, so that the messages they open are answered too.
				List<string> shown = Dialogs.Answer(() => app.Line("SET_REGION region"), Region("Norway", dialog => dialog.BeginInvoke(new Action(() =>
				{
					Choose(dialog, "Sweden");
					try
					{
						Dialogs.Press(dialog, "OK");
					}
					finally
					{
						Dialogs.Press(dialog, "Cancel");
					}
				}))));
				// Sweden has no page on the server, so OK is refused with City is invalid.
				Assert.Contains("City is invalid", shown);
				// With loc kept, GET_REGION answers without opening any window.
				Assert.Null(Dialogs.Message(() => app.Line("GET_REGION kept")));
				Assert.Equal("Mo+i+Rana,Norway", app.Var("kept"));

				ConfigProvider.RemoveConfig(location, "loc");
				Dialogs.Answer(() => app.Line("GET_REGION asked"), Region("Denmark", dialog =>
				{
					// Without loc, GET_REGION opens the window. For a country with no cities, the
					// city is typed into a visible text box.
					TextBox city = dialog.Controls.OfType<TextBox>().Single();
					Assert.True(city.Visible);
					city.Text = "Aarhus";
					Dialogs.Press(dialog, "OK");
				}));
				Assert.Equal("Aarhus,Denmark", app.Var("asked"));
			}
		}

		[Fact]
		public void SoundProfileIsSetAndReadAndItsChangesReachTheMovie()
		{
			using (RegistryKey shell = Registry.CurrentUser.CreateSubKey(@"ControlPanel\Notifications\ShellOverrides"))
			{
				// Flush writes Mode 0 to the registry before the app starts.
				shell.SetValue("Mode", 0, RegistryValueKind.DWord);
				shell.Flush();
			}
			using (TestApp app = new TestApp())
			{
				app.Start();
				// Mono writes the changed key to its file three seconds later, and the change comes from there.
				app.Line("SET_SOUND_PROFILE vibrate");
				app.Line("GET_SOUND_PROFILE p1");
				// 80 tries, about 8 s, leave room for that three-second write.
				Assert.True(Eventually(() => app.Events.Contains("SoundProfileChanged\t1"), 80));
				app.Line("SET_SOUND_PROFILE None");
				app.Line("GET_SOUND_PROFILE p2");
				Assert.True(Eventually(() => app.Events.Contains("SoundProfileChanged\t2"), 80));
				// Each change raises SoundProfileChanged once with the mode read back: 1 for
				// vibrate and 2 for None.
				Assert.Equal(new[] { "SoundProfileChanged\t1", "SoundProfileChanged\t2" }, app.Events);
				// An event is sent as LastEvent followed by a call of frame 3.
				Assert.Equal("TCallFrame _level0/ 3", app.Lines[Array.IndexOf(app.Lines, "SetVariable _level0.LastEvent=SoundProfileChanged\t2") + 1]);
				app.Line("SET_SOUND_PROFILE File");
				app.Line("GET_SOUND_PROFILE p0");
				// Names are accepted in any case and read back as Vibrate, None and On. File reads
				// back as On.
				Assert.Equal(new[] { "Vibrate", "None", "On" }, new[] { app.Var("p1"), app.Var("p2"), app.Var("p0") });
				// An unknown profile name shows a message.
				Assert.NotNull(Dialogs.Message(() => app.Line("SET_SOUND_PROFILE Loud")));
			}
		}

		[Fact]
		public void SystemValuesAndTheirChangesWhileSubscribed()
		{
			Registry.SetValue(SystemState.StateKey, "PowerBatteryStrength", 80, RegistryValueKind.DWord);
			using (TestApp app = new TestApp())
			{
				app.Start();
				// GET_SYS_VALUE matches the property name regardless of case.
				app.Line("GET_SYS_VALUE powerbatterystrength,battery");
				Assert.Equal("80", app.Var("battery"));
				app.Line("STATUS_EVENT_SUSCRIBE PowerBatteryStrength");
				// Subscribing twice means the first unsubscribe still leaves changes reported, and
				// only the second one stops them.
				app.Line("STATUS_EVENT_SUSCRIBE PowerBatteryStrength");
				Registry.SetValue(SystemState.StateKey, "PowerBatteryStrength", 60, RegistryValueKind.DWord);
				Assert.True(Eventually(() => app.Events.Contains("PowerBatteryStrengthChanged\t60")));
				app.Line("STATUS_EVENT_UNSUSCRIBE PowerBatteryStrength");
				Registry.SetValue(SystemState.StateKey, "PowerBatteryStrength", 50, RegistryValueKind.DWord);
				Assert.True(Eventually(() => app.Events.Contains("PowerBatteryStrengthChanged\t50")));
				app.Line("STATUS_EVENT_UNSUSCRIBE PowerBatteryStrength");
				Registry.SetValue(SystemState.StateKey, "PowerBatteryStrength", 40, RegistryValueKind.DWord);
				Thread.Sleep(600);
				Assert.DoesNotContain("PowerBatteryStrengthChanged\t40", app.Events);
				// Unknown properties show a message for both reading and subscribing.
				Assert.Equal("GET_SYS_VALUE: Invalid Property", Dialogs.Message(() => app.Line("GET_SYS_VALUE Nothing,x")));
				Assert.Equal("Suscription: Invalid Property", Dialogs.Message(() => app.Line("STATUS_EVENT_SUSCRIBE Nothing")));
			}
		}

		[Fact]
		public void RegistryValueChangesWhileSubscribed()
		{
			string key = @"HKEY_CURRENT_USER\Software\BelteNoTests\Watched";
			Registry.SetValue(key, "Level", "low");
			using (TestApp app = new TestApp())
			{
				app.Start();
				// REG_EVENT_SUSCRIBE puts its event's name, ending in Changed, into the variable.
				// Each event carries the new value.
				app.Line("REG_EVENT_SUSCRIBE " + key + ",Level,name");
				string name = app.Var("name");
				Assert.EndsWith("Changed", name);
				Registry.SetValue(key, "Level", "high");
				Assert.True(Eventually(() => app.Events.Contains(name + "\thigh")));
				app.Line("REG_EVENT_UNSUSCRIBE " + name);
				Registry.SetValue(key, "Level", "off");
				// After unsubscribing, no event for the new value comes within 600 ms.
				Thread.Sleep(600);
				Assert.DoesNotContain(name + "\toff", app.Events);
			}
		}

		[Fact]
		public void RadiosAreReadAndSwitched()
		{
			using (TestApp app = new TestApp())
			{
				app.Start();
				// W names one radio. GET returns on or off in lower case, whatever case SET was
				// given.
				app.Line("SET_RADIO_STATUS W,off");
				app.Line("GET_RADIO_STATUS W,off");
				app.Line("SET_RADIO_STATUS W,ON");
				app.Line("GET_RADIO_STATUS W,on");
				Assert.Equal("off", app.Var("off"));
				Assert.Equal("on", app.Var("on"));
				// Any other radio letter shows a message naming the command.
				Assert.Equal("GET_RADIO_STATUS: Invalid radio param", Dialogs.Message(() => app.Line("GET_RADIO_STATUS X,x")));
				Assert.Equal("SET_RADIO_STATUS: Invalid radio param", Dialogs.Message(() => app.Line("SET_RADIO_STATUS X,on")));
			}
		}

		[Fact]
		public void CallLogOpens()
		{
			using (TestApp app = new TestApp())
			{
				app.Start();
				long mark = NativeLog.Mark();
				app.Line("OPEN_CALL_LOG");
				Assert.Contains("PhoneShowCallLog filter=1", NativeLog.Since(mark));
			}
		}
	}
}
