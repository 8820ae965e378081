using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using AxShockwaveFlashObjects;
using BelteNo.Plugins.Interfaces;

namespace BelteNo.Tests
{
	/// <summary>
	/// BelteNo.exe's window as the program builds it, in the test folder, which is an app folder
	/// too. Lines go to the movie stand-in as they would on standard input, and what it writes
	/// to standard output is kept in Out.
	/// </summary>
	public class TestApp : IDisposable
	{
		public static readonly string Dir = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
		public MainForm Form;
		public BelteNoControl Control;
		public AxShockwaveFlash Flash;
		public StringWriter Out = new StringWriter();
		public StringWriter Error = new StringWriter();
		private TextWriter console;
		private TextWriter consoleError;

		static TestApp()
		{
			// The test host's first application domain lives in the SDK's folder; a program's first
			// domain lives in its app folder, which the domains that it creates inherit.
			AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
			setup.ApplicationBase = Dir;
		}

		/// <summary>
		/// Lays the shipped data anew over the test folder.
		/// </summary>
		public static void Reset()
		{
			foreach (string folder in new[] { "layouts", "cfg", "icons", "widgets", "installed", "providers", "configurators", "custom", "scratch", "install" })
			{
				if (Directory.Exists(Path.Combine(Dir, folder)))
					Directory.Delete(Path.Combine(Dir, folder), true);
				Directory.CreateDirectory(Path.Combine(Dir, folder));
			}
			string data = Path.Combine(Dir, "appdata");
			foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
				File.Copy(file, Path.Combine(Dir, file.Substring(data.Length + 1)), true);
		}

		public static void Setting(string name, string value)
		{
			EditXml("settings.xml", doc =>
			{
				XmlElement set = doc.CreateElement("Set");
				set.SetAttribute("Name", name);
				set.SetAttribute("Value", value);
				doc.DocumentElement.AppendChild(set);
			});
		}

		public static void EditXml(string file, Action<XmlDocument> edit)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(Dir, file));
			edit(doc);
			doc.Save(Path.Combine(Dir, file));
		}

		/// <summary>
		/// Installs this test assembly as a command provider, as WidgetInstaller lays one out.
		/// </summary>
		public static void AddTestProvider()
		{
			File.Copy(typeof(TestProvider).Assembly.Location, Path.Combine(Dir, "providers", "BelteNo.Tests.dll"), true);
			EditXml("cmd_providers.xml", doc =>
			{
				XmlElement provider = doc.CreateElement("Provider");
				provider.SetAttribute("Type", typeof(TestProvider).FullName);
				provider.SetAttribute("Assembly", "BelteNo.Tests.dll");
				provider.SetAttribute("Version", "1.0.0");
				doc.DocumentElement.AppendChild(provider);
			});
		}

		public static string Scratch(string name)
		{
			return Path.Combine(Dir, "scratch", name);
		}

		public TestApp()
		{
			console = Console.Out;
			consoleError = Console.Error;
			Console.SetOut(TextWriter.Synchronized(Out));
			Console.SetError(TextWriter.Synchronized(Error));
			Form = new MainForm();
			Form.Show();
			Application.DoEvents();
			Control = Form.FEWControl;
			Flash = Control.Controls.OfType<AxShockwaveFlash>().Single();
		}

		public void Line(string line)
		{
			Flash.HandleLine(line);
			Application.DoEvents();
		}

		public void Start()
		{
			Line("_root.BelteNoAPI.DownMargin=0");
			Line("INIT_APP");
		}

		public string Var(string name)
		{
			return Flash.GetVariable(name);
		}

		public string[] Lines
		{
			get { return Out.ToString().Replace("\r", "").Split('\n'); }
		}

		/// <summary>
		/// The events raised to the movie, in order, as "name\tparam".
		/// </summary>
		public string[] Events
		{
			get
			{
				return Lines.Where(l => l.StartsWith("SetVariable _level0.LastEvent="))
					.Select(l => l.Substring("SetVariable _level0.LastEvent=".Length)).ToArray();
			}
		}

		public void Dispose()
		{
			Form.Close();
			Form.Dispose();
			Application.DoEvents();
			Console.SetOut(console);
			Console.SetError(consoleError);
		}
	}

	/// <summary>
	/// Answers the dialog that opens while an action runs, as a user would.
	/// </summary>
	public static class Dialogs
	{
		/// <summary>
		/// Runs action; each dialog it opens is handed to answer. Returns the dialogs' messages.
		/// </summary>
		public static System.Collections.Generic.List<string> Answer(Action action, Action<Form> answer)
		{
			System.Collections.Generic.List<string> messages = new System.Collections.Generic.List<string>();
			System.Collections.Generic.HashSet<Form> answered = new System.Collections.Generic.HashSet<Form>();
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && !answered.Contains(f));
				if (dialog == null)
					return;
				answered.Add(dialog);
				FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				messages.Add(text != null ? (string)text.GetValue(dialog) : dialog.Text);
				if (dialog.InvokeRequired)
					dialog.Invoke(new Action(() => answer(dialog)));
				else
					answer(dialog);
			};
			timer.Start();
			try
			{
				action();
			}
			finally
			{
				timer.Stop();
				timer.Dispose();
			}
			return messages;
		}

		public static string Message(Action action)
		{
			return Answer(action, dialog => dialog.Close()).SingleOrDefault();
		}

		public static void Menu(Form dialog, string text)
		{
			dialog.Menu.MenuItems.Cast<MenuItem>().Single(m => m.Text == text).PerformClick();
		}

		public static void Press(Form dialog, string text)
		{
			dialog.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
		}

		public static T Find<T>(Control parent) where T : Control
		{
			return parent.Controls.OfType<T>().Single();
		}

		public static void Tap(Control control, int x, int y)
		{
			Mouse(control, "OnMouseDown", x, y);
			Mouse(control, "OnMouseUp", x, y);
		}

		public static void Mouse(Control control, string handler, int x, int y)
		{
			control.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
		}
	}

	/// <summary>
	/// What the device stand-in writes to standard error: the test run's standard error goes to a
	/// file that the tests read.
	/// </summary>
	public static class NativeLog
	{
		[DllImport("libc")]
		private static extern int open(string path, int flags, int mode);
		[DllImport("libc")]
		private static extern int dup2(int oldfd, int newfd);

		private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "belteno-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".log");

		static NativeLog()
		{
			// O_WRONLY | O_CREAT | O_TRUNC | O_APPEND
			dup2(open(LogFile, 0x1 | 0x40 | 0x200 | 0x400, 420), 2);
		}

		public static long Mark()
		{
			return new FileInfo(LogFile).Length;
		}

		public static string Since(long mark)
		{
			using (FileStream stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				stream.Seek(mark, SeekOrigin.Begin);
				return new StreamReader(stream).ReadToEnd();
			}
		}
	}

	/// <summary>
	/// A command provider that answers TEST_CMD and reports all it is told as events to the movie.
	/// </summary>
	public class TestProvider : ICommandProvider
	{
		private ICommandsContainer container;

		public string[] Commands
		{
			get { return new[] { "TEST_CMD" }; }
		}

		public ICommandsContainer Container
		{
			set
			{
				container = value;
				if (value == null)
					return;
				value.WidgetDropped += (s, e) => container.RaiseEvent("Dropped", e.Name + "," + e.X + "," + e.Y);
				value.WidgetMoved += (s, e) => container.RaiseEvent("Moved", e.Name + "," + e.X + "," + e.Y);
				value.WidgetClosed += (s, e) => container.RaiseEvent("Closed", e.Name);
			}
		}

		public void DoFSCommand(string cmd, string arguments)
		{
			container.RaiseEvent(cmd, arguments + "," + (Thread.CurrentThread.IsThreadPoolThread ? "pool" : "caller"));
		}

		public void Initialize()
		{
			container.RaiseEvent("ProviderInitialized", "");
		}

		public void Dispose()
		{
			TestConfigurator.Log("Dispose");
		}
	}

	/// <summary>
	/// A widget's configurator plug-in that writes each call into scratch\calls.log.
	/// </summary>
	public class TestConfigurator : IConfigurator
	{
		public static void Log(string line)
		{
			File.AppendAllText(Path.Combine(BelteNo.Config.ConfigProvider.AppPath, "scratch", "calls.log"), line + "\n");
		}

		public static string[] Calls()
		{
			string log = Path.Combine(TestApp.Dir, "scratch", "calls.log");
			return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
		}

		public void Open(string AppPath)
		{
			Log("Open " + AppPath);
		}

		public void Uninstalling(bool updating)
		{
			Log("Uninstalling " + updating);
		}
	}
}
