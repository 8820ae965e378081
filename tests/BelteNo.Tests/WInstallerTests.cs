/*
 * Exercises the widget and provider installer both directly, through WidgetInstaller.InstallWidget
 * and InstallProvider, and through WInstaller.exe's Main via RunInstaller with command-line
 * options. Each test starts from a reset app folder with ConfigProvider.AppPath pointed at it.
 * Packages are built in scratch folders with Package from the Weather and Provider templates, and
 * some are zipped into the install folder with ZipOf. Dialogs.Answer runs the code under test,
 * answers each dialog and returns the texts shown, while WidgetInstaller.LastError explains each
 * refusal. Results are checked against widgets.xml, cmd_providers.xml, the app's subfolders,
 * TestConfigurator's recorded calls and, in a few tests, a started TestApp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using BelteNo.Config;
using Microsoft.Win32;
using Xunit;

namespace BelteNo.Tests
{
	/// <summary>
	/// WInstaller.exe's options, run through its Main, and the installer they rest on.
	/// </summary>
	public class WInstallerTests
	{
		/// <summary>
		/// Format slots: {0} adds attributes to WidgetDefinition, {1} is the version and {2}
		/// appends child elements; Replace("weather", "news") derives a second widget with its own
		/// ID and files.
		/// </summary>
		private const string Weather = "<WidgetDefinition{0}><Widget FriendlyName=\"Weather\" Icon=\"weather.png\" Widget=\"weather.swf\"/>"
			+ "<UniqueID Value=\"weather\" Version=\"{1}\"/><Dimensions Width=\"100\" Height=\"80\" IconLeft=\"2\" IconTop=\"3\" DragBoundBox=\"0,0,10,10\"/>{2}</WidgetDefinition>";
		/// <summary>
		/// {0} is InstallAssembly and {1} appends children such as Dependency elements.
		/// </summary>
		private const string Provider = "<ProviderDefinition><Provider ProviderType=\"BelteNo.Tests.TestProvider\" InstallAssembly=\"{0}\"/>{1}</ProviderDefinition>";

		public WInstallerTests()
		{
			TestApp.Reset();
			// The constructor runs before every test; AppPath points the installer at the test app
			// folder, and one test repoints it later.
			ConfigProvider.AppPath = TestApp.Dir;
		}

		/// <summary>
		/// Lays a package out as it comes out of its zip: the manifest and the files it names.
		/// </summary>
		private static string Package(string name, string manifestName, string manifest, params string[] files)
		{
			// Calling Package twice with one name adds to the same folder, which is how a
			// provider_def.xml sits beside the widget_def.xml that requires it.
			string dir = TestApp.Scratch(name);
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, manifestName), manifest);
			foreach (string file in files)
			{
				// Any .dll is a copy of this test assembly, so it holds TestProvider and
				// TestConfigurator; other files contain their own name, e.g. weather.swf holds
				// "weather.swf".
				if (file.EndsWith(".dll"))
					File.Copy(typeof(TestProvider).Assembly.Location, Path.Combine(dir, file), true);
				else
					File.WriteAllText(Path.Combine(dir, file), file);
			}
			return Path.Combine(dir, manifestName);
		}

		private static void ZipOf(string package, string zipName)
		{
			using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
			{
				// Zips the whole folder containing the manifest into the app's install folder,
				// where -install picks it up.
				zip.AddDirectory(Path.GetDirectoryName(package));
				zip.Save(Path.Combine(TestApp.Dir, "install", zipName));
			}
		}

		private static bool InstallWidget(string manifest)
		{
			// Provider and widget lists are read fresh for each call, so each install sees what
			// earlier installs wrote.
			return WidgetInstaller.InstallWidget(manifest, WidgetInstaller.GetProviders(), WidgetInstaller.GetWidgets(), null);
		}

		private static List<string> RunInstaller(params string[] args)
		{
			MethodInfo main = typeof(ActionPrep).Assembly.GetType("BelteNo.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			return Dialogs.Answer(() => main.Invoke(null, new object[] { args }), dialog =>
			{
				// Dialogs are accepted with Yes or OK; a dialog with neither is closed.
				Button yes = dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Yes" || b.Text == "OK");
				if (yes != null)
					yes.PerformClick();
				else
					dialog.Close();
			});
		}

		private static XmlElement WidgetEntry(string id)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(TestApp.Dir, "widgets.xml"));
			// Returns null when no Widget has the ID; the ID enters the XPath as is, so it must
			// not contain an apostrophe.
			return (XmlElement)doc.SelectSingleNode("/Widgets/Widget[@UniqueID='" + id + "']");
		}

		private static void KillBelteNo()
		{
			// Reads each /proc entry's cmdline and kills processes naming the test folder's
			// BelteNo.exe; unreadable entries leave cmdline empty and are skipped.
			foreach (string proc in Directory.GetDirectories("/proc"))
			{
				string cmdline = "";
				try { cmdline = File.ReadAllText(Path.Combine(proc, "cmdline")); } catch { }
				if (cmdline.Contains(Path.Combine(TestApp.Dir, "BelteNo.exe")))
					System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill();
			}
		}

		[Fact]
		public void InstallOptionImportsTheZipsAroundTheTodayItemAndOpensTheApp()
		{
			// Registers the Today item as enabled with its DLL; the DLL value is checked unchanged
			// afterwards.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Today\Items\BelteNo"))
			{
				key.SetValue("Enabled", 1, RegistryValueKind.DWord);
				key.SetValue("DLL", "BelteNoTodayItem.dll");
			}
			ZipOf(Package("weather", "widget_def.xml", string.Format(Weather, "", "1", ""), "weather.png", "weather.swf"), "weather.zip");
			ZipOf(Package("provider", "provider_def.xml", string.Format(Provider, "Test.Provider.dll", ""), "Test.Provider.dll"), "provider.zip");
			StringWriter error = new StringWriter();
			TextWriter consoleError = Console.Error;
			Console.SetError(error);
			try
			{
				// No dialog is expected: both zips import cleanly.
				Assert.Empty(RunInstaller("-install", "-open"));
			}
			finally
			{
				Console.SetError(consoleError);
			}
			try
			{
				Assert.True(ActionPrep.isExeRunning(new[] { "BelteNo.exe" }));
			}
			finally
			{
				// The app started by -open is killed even if the check fails, so it does not
				// outlive the test.
				KillBelteNo();
			}
			// The same SendMessage line must appear exactly twice in the captured error output.
			Assert.Equal(2, error.ToString().Split('\n').Count(l => l == "SendMessage hwnd=1 msg=0x1a wparam=242 lparam=0"));
			Assert.Equal("BelteNoTodayItem.dll", Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Today\Items\BelteNo", "DLL", null));
			Assert.Empty(Directory.GetFiles(Path.Combine(TestApp.Dir, "install")));
			Assert.Equal("100", WidgetEntry("weather").GetAttribute("Width"));
			// PInfo's text has " Build " replaced by a dot, so for example "1.2 Build 3" compares
			// as "1.2.3".
			Assert.Equal("1.2.3", WidgetInstaller.GetProviders()["BelteNo.Tests.TestProvider"].ToString().Replace(" Build ", "."));
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "providers", "Test.Provider.dll")));
			using (TestApp app = new TestApp())
			{
				app.Start();
				// The started app routes TEST_CMD to the installed provider; the last event
				// records the command and its argument.
				app.Line("TEST_CMD x");
				Assert.Equal("TEST_CMD\tx,caller", app.Events.Last());
			}
		}

		[Fact]
		public void InstallWidgetLaysOutEverythingItsManifestNames()
		{
			// A pre-existing custom\data.txt makes the installer ask before overwriting it.
			File.WriteAllText(Path.Combine(TestApp.Dir, "custom", "data.txt"), "old");
			// provider_def.xml shares the weather folder with the widget manifest, so the Requires
			// element's InstallXml finds it.
			string providerManifest = Package("weather", "provider_def.xml", string.Format(Provider, "Test.Provider.dll", ""), "Test.Provider.dll");
			string manifest = Package("weather", "widget_def.xml", string.Format(Weather, "", "1.5",
				"<Directory Name=\"\\weather\\cache\"/><Resource Name=\"data.txt\" Destination=\"\\\"/><Resource Name=\"tool.exe\" Destination=\"weather\"/>"
				+ "<Requires ProviderType=\"BelteNo.Tests.TestProvider\" Version=\"1.0.0\" InstallXml=\"provider_def.xml\"/>"
				+ "<SimpleConfigurator>City</SimpleConfigurator>"), "weather.png", "weather.swf", "data.txt", "tool.exe");
			// Every question is answered Yes; the assert inside reports LastError if the install
			// fails.
			List<string> asked = Dialogs.Answer(() => Assert.True(InstallWidget(manifest), WidgetInstaller.LastError),
				dialog => Dialogs.Press(dialog, "Yes"));

			// Exactly two questions, in this order: the executable resource first, the overwrite
			// second.
			Assert.Equal(2, asked.Count);
			Assert.StartsWith("Widget requires to copy an executable file, allow it?", asked[0]);
			Assert.EndsWith("data.txt already exists, do you want to overwrite it?", asked[1]);
			XmlElement entry = WidgetEntry("weather");
			// Paths are stored relative to the app folder, and a SimpleConfigurator widget gets
			// the common configurator rather than its own.
			Assert.Equal(new[] { @"widgets\weather.swf", @"icons\weather.png", "100", "80", "2", "3", "1.5", "Weather", "0,0,10,10", "FEConfigurators.CommonConfigurator@FEConfigurators.dll" },
				new[] { "Widget", "Icon", "Width", "Height", "IconLeft", "IconTop", "Version", "FriendlyName", "DragBoundBox", "Configurator" }.Select(a => entry.GetAttribute(a)));
			Assert.Equal("weather.swf", File.ReadAllText(Path.Combine(TestApp.Dir, "widgets", "weather.swf")));
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "icons", "weather.png")));
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "installed", "weather.xml")));
			// Destinations map under custom: "\" is custom itself, "weather" is custom\weather,
			// and Directory "\weather\cache" becomes custom\weather\cache.
			Assert.True(Directory.Exists(Path.Combine(TestApp.Dir, "custom", "weather", "cache")));
			Assert.Equal("data.txt", File.ReadAllText(Path.Combine(TestApp.Dir, "custom", "data.txt")));
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "custom", "weather", "tool.exe")));
			Assert.True(WidgetInstaller.GetProviders().ContainsKey("BelteNo.Tests.TestProvider"));
			XmlDocument simple = new XmlDocument();
			simple.Load(Path.Combine(TestApp.Dir, "configurators", "simple_config.xml"));
			Assert.Equal("City", simple.SelectSingleNode("/Configs/Widget[@UniqueID='weather']").InnerText);

			// A widget with its own Configurator: conf.dll is copied as
			// configurators\news.Configurator.dll and recorded as Type@file.
			string other = Package("news", "widget_def.xml", string.Format(Weather, "", "1", "<Configurator Type=\"BelteNo.Tests.TestConfigurator\" Assembly=\"conf.dll\"/>")
				.Replace("weather", "news"), "news.png", "news.swf", "conf.dll");
			Assert.True(InstallWidget(other), WidgetInstaller.LastError);
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "configurators", "news.Configurator.dll")));
			Assert.Equal("BelteNo.Tests.TestConfigurator@news.Configurator.dll", WidgetEntry("news").GetAttribute("Configurator"));
		}

		[Fact]
		public void InstallWidgetRefusesWhatItMustNot()
		{
			// Each case breaks one rule and is checked by its exact LastError; manifest errors
			// name the line and the full file path.
			Assert.False(InstallWidget(Package("a", "widget_def.xml", "<WidgetDefinition><Widget FriendlyName=\"A\" Widget=\"a.swf\"/><UniqueID Value=\"a\"/></WidgetDefinition>")));
			Assert.Equal("Invalid widget install xml (Missing Icon Attribute). Line: 1 File: " + TestApp.Scratch("a") + Path.DirectorySeparatorChar + "widget_def.xml", WidgetInstaller.LastError);
			// An icon path climbing out of the package is refused although the manifest is
			// otherwise valid.
			Assert.False(InstallWidget(Package("b", "widget_def.xml", string.Format(Weather, "", "1", "").Replace("Icon=\"weather.png\"", "Icon=\"..\\..\\weather.png\""))));
			Assert.Equal("Icon or Widget file must be contained on the deployment zip and the application directories.", WidgetInstaller.LastError);
			Assert.False(InstallWidget(Package("c", "widget_def.xml", string.Format(Weather, "", "1", "<Configurator Type=\"T\" Assembly=\"c.dll\"/><SimpleConfigurator>x</SimpleConfigurator>"))));
			Assert.StartsWith("Cannot declare simple Configurator and Configurator.", WidgetInstaller.LastError);
			Assert.False(InstallWidget(Package("d", "widget_def.xml", string.Format(Weather, "", "1", "<Resource Name=\"..\\x.txt\" Destination=\"\\\"/>"))));
			Assert.Equal("Cannot copy a file not contained on the deployment zip.", WidgetInstaller.LastError);
			// Version 2 installs, so the following version 1 package is refused as older.
			Assert.True(InstallWidget(Package("e", "widget_def.xml", string.Format(Weather, "", "2", ""), "weather.png", "weather.swf")), WidgetInstaller.LastError);
			Assert.False(InstallWidget(Package("f", "widget_def.xml", string.Format(Weather, "", "1", ""), "weather.png", "weather.swf")));
			Assert.Equal("There is another widget with the same ID and higher version already installed.", WidgetInstaller.LastError);
			Assert.False(InstallWidget(Package("g", "widget_def.xml", "<WidgetDefinition><Widget FriendlyName=\"G\" Icon=\"g.png\" Widget=\"g.swf\"/></WidgetDefinition>", "g.png", "g.swf")));
			Assert.Equal("Invalid UniqueID on Manifest", WidgetInstaller.LastError);
			// A provider manifest without InstallAssembly sits beside the widget manifest that
			// requires it; the failure leaves no news entry.
			Package("h", "provider_def.xml", "<ProviderDefinition><Provider ProviderType=\"Other.Provider\"/></ProviderDefinition>");
			Assert.False(InstallWidget(Package("h", "widget_def.xml", string.Format(Weather, "", "1",
				"<Requires ProviderType=\"Other.Provider\" Version=\"1.0.0\" InstallXml=\"provider_def.xml\"/>").Replace("weather", "news"), "news.png", "news.swf")));
			Assert.Equal("Missing InstallAssembly attribute.", WidgetInstaller.LastError);
			Assert.Null(WidgetEntry("news"));
		}

		[Fact]
		public void UpgradeAsksThenReplacesTheWidget()
		{
			// Every version carries the same TestConfigurator, whose recorded calls show how the
			// old version was removed.
			string conf = "<Configurator Type=\"BelteNo.Tests.TestConfigurator\" Assembly=\"conf.dll\"/>";
			Assert.True(InstallWidget(Package("v1", "widget_def.xml", string.Format(Weather, "", "1", conf), "weather.png", "weather.swf", "conf.dll")));
			List<string> asked = Dialogs.Answer(() => Assert.True(InstallWidget(Package("v2", "widget_def.xml", string.Format(Weather, "", "2", conf), "weather.png", "weather.swf", "conf.dll")), WidgetInstaller.LastError),
				dialog => Dialogs.Press(dialog, "Yes"));
			// Upgrading asks once; on Yes the old configurator is told Uninstalling with true.
			Assert.Equal(new[] { "Would you like to upgrade Weather widget current version?" }, asked);
			Assert.Equal(new[] { "Uninstalling True" }, TestConfigurator.Calls());
			Assert.Equal("2", WidgetEntry("weather").GetAttribute("Version"));

			// With ForceUninstall="true" the old configurator gets false instead; Calls() is
			// cumulative, so the earlier call is listed first.
			Dialogs.Answer(() => Assert.True(InstallWidget(Package("v3", "widget_def.xml", string.Format(Weather, " ForceUninstall=\"true\"", "3", conf), "weather.png", "weather.swf", "conf.dll")), WidgetInstaller.LastError),
				dialog => Dialogs.Press(dialog, "Yes"));
			Assert.Equal(new[] { "Uninstalling True", "Uninstalling False" }, TestConfigurator.Calls());
			Assert.Equal("3", WidgetEntry("weather").GetAttribute("Version"));

			// Answering No refuses the upgrade: InstallWidget returns false and version 3 stays.
			Dialogs.Answer(() => Assert.False(InstallWidget(Package("v4", "widget_def.xml", string.Format(Weather, "", "4", conf), "weather.png", "weather.swf", "conf.dll"))),
				dialog => Dialogs.Press(dialog, "No"));
			Assert.Equal("3", WidgetEntry("weather").GetAttribute("Version"));
		}

		[Fact]
		public void InstallProviderRefusesTheSameTypeElsewhereAnOlderVersionAndStrayFiles()
		{
			// One dictionary serves the first four calls; p1 installs and each later package of
			// the same type is checked against it.
			Dictionary<string, PInfo> providers = WidgetInstaller.GetProviders();
			// The Dependency is copied into the providers folder beside the provider assembly.
			Assert.True(WidgetInstaller.InstallProvider(Package("p1", "provider_def.xml", string.Format(Provider, "Test.Provider.dll", "<Dependency FileName=\"Dep.dll\"/>"), "Test.Provider.dll", "Dep.dll"), providers, null));
			Assert.True(File.Exists(Path.Combine(TestApp.Dir, "providers", "Dep.dll")));
			Assert.False(WidgetInstaller.InstallProvider(Package("p2", "provider_def.xml", string.Format(Provider, "Other.dll", ""), "Other.dll"), providers, null));
			Assert.Equal("There is already a provider with the same type, but on a different assembly.", WidgetInstaller.LastError);
			// The same assembly, hence the same version, is refused with the greater-version
			// message.
			Assert.False(WidgetInstaller.InstallProvider(Package("p3", "provider_def.xml", string.Format(Provider, "Test.Provider.dll", ""), "Test.Provider.dll"), providers, null));
			Assert.Equal("There is a provider with a greater version already installed.", WidgetInstaller.LastError);
			Assert.False(WidgetInstaller.InstallProvider(Package("p4", "provider_def.xml", string.Format(Provider, "Test.Provider.dll", "<Dependency FileName=\"setup.exe\"/>"), "Test.Provider.dll"), providers, null));
			Assert.Equal("Dependencies can only be dll files.", WidgetInstaller.LastError);
			// A real Test.Provider.dll sits one folder above the package, so p5 fails on location,
			// not a missing file; the empty dictionary keeps the type check from failing first.
			File.Copy(typeof(TestProvider).Assembly.Location, TestApp.Scratch("Test.Provider.dll"));
			Assert.False(WidgetInstaller.InstallProvider(Package("p5", "provider_def.xml", string.Format(Provider, "..\\Test.Provider.dll", "")), new Dictionary<string, PInfo>(), null));
			Assert.Equal("Provider assembly must be contained on the deployment zip and the providers directory.", WidgetInstaller.LastError);
		}

		[Fact]
		public void AProviderUpgradeKeepsOneEntryAndARequiresWithoutInstallXmlTakesTheInstalledOne()
		{
			// The test provider is already registered, so installing it from the weather package
			// upgrades an existing entry.
			TestApp.AddTestProvider();
			Package("weather", "provider_def.xml", string.Format(Provider, "BelteNo.Tests.dll", ""), "BelteNo.Tests.dll");
			Assert.True(InstallWidget(Package("weather", "widget_def.xml", string.Format(Weather, "", "1",
				"<Requires ProviderType=\"BelteNo.Tests.TestProvider\" Version=\"1.2.0\" InstallXml=\"provider_def.xml\"/>"), "weather.png", "weather.swf")), WidgetInstaller.LastError);
			// news requires the type without InstallXml, which the installed provider satisfies.
			Assert.True(InstallWidget(Package("news", "widget_def.xml", string.Format(Weather, "", "1",
				"<Requires ProviderType=\"BelteNo.Tests.TestProvider\" Version=\"1.2\"/>").Replace("weather", "news"), "news.png", "news.swf")), WidgetInstaller.LastError);
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(TestApp.Dir, "cmd_providers.xml"));
			// Exactly one entry for the type remains, at version 1.2.3.
			Assert.Equal(new[] { "1.2.3" }, config.SelectNodes("/Providers/Provider[@Type='BelteNo.Tests.TestProvider']").Cast<XmlElement>().Select(e => e.GetAttribute("Version")));
			Assert.NotNull(WidgetEntry("news"));
			using (TestApp app = new TestApp())
			{
				app.Start();
				// The started app initialises the provider once and raises no other event.
				Assert.Equal(new[] { "ProviderInitialized\t" }, app.Events);
			}
		}

		[Fact]
		public void UninstallOptionRemovesTheWidgetAndAllItLeft()
		{
			// Targets of the Uninstall rules; keep.txt matches none and must survive.
			Directory.CreateDirectory(Path.Combine(TestApp.Dir, "custom", "weather", "cache"));
			File.WriteAllText(Path.Combine(TestApp.Dir, "custom", "a.log"), "");
			File.WriteAllText(Path.Combine(TestApp.Dir, "custom", "b.log"), "");
			File.WriteAllText(Path.Combine(TestApp.Dir, "custom", "keep.txt"), "");
			File.WriteAllText(Path.Combine(TestApp.Dir, "custom", "one.txt"), "");
			// Rules remove one named file, every *.log, the custom\weather folder and a path
			// outside custom.
			Assert.True(InstallWidget(Package("w", "widget_def.xml", string.Format(Weather, "", "1",
				"<Configurator Type=\"BelteNo.Tests.TestConfigurator\" Assembly=\"conf.dll\"/><Uninstall><Remove Path=\"custom\" FileName=\"one.txt\"/>"
				+ "<Remove Path=\"custom\" FilePattern=\"*.log\"/><Remove Path=\"custom\\weather\"/><Remove Path=\"..\\widgets\"/></Uninstall>"), "weather.png", "weather.swf", "conf.dll")));

			// -uninstall shows one message; the configurator gets Uninstalling false and its
			// copied assembly goes, with the movie, icon and installed manifest.
			Assert.Equal(new[] { "Widget Uninstalled" }, RunInstaller("-uninstall", "weather"));
			Assert.Null(WidgetEntry("weather"));
			Assert.Equal(new[] { "Uninstalling False" }, TestConfigurator.Calls());
			Assert.Empty(Directory.GetFiles(Path.Combine(TestApp.Dir, "widgets")));
			Assert.Empty(Directory.GetFiles(Path.Combine(TestApp.Dir, "icons")));
			Assert.Empty(Directory.GetFiles(Path.Combine(TestApp.Dir, "installed")));
			Assert.Empty(Directory.GetFiles(Path.Combine(TestApp.Dir, "configurators"), "*.Configurator.dll"));
			Assert.Equal(new[] { "keep.txt" }, Directory.GetFileSystemEntries(Path.Combine(TestApp.Dir, "custom")).Select(Path.GetFileName));

			// A second uninstall finds no installed manifest and reports its path, joined with a
			// backslash.
			List<string> messages = RunInstaller("-uninstall", "weather");
			Assert.Equal(new[] { "Could not find " + TestApp.Dir + "\\installed\\weather.xml" }, messages);

			// Neither a file above the app folder nor the app folder itself goes.
			string app = TestApp.Scratch("app");
			foreach (string folder in new[] { "icons", "widgets", "installed" })
				Directory.CreateDirectory(Path.Combine(app, folder));
			foreach (string file in new[] { "widgets.xml", "cmd_providers.xml" })
				File.Copy(Path.Combine(TestApp.Dir, file), Path.Combine(app, file));
			File.WriteAllText(TestApp.Scratch("outside.txt"), "");
			ConfigProvider.AppPath = app;
			Assert.True(InstallWidget(Package("x", "widget_def.xml", string.Format(Weather, "", "1",
				"<Uninstall><Remove Path=\"custom\" FileName=\"..\\..\\outside.txt\"/><Remove Path=\"\"/><Remove Path=\"\\\"/></Uninstall>"), "weather.png", "weather.swf")), WidgetInstaller.LastError);
			// The uninstall succeeds yet leaves the outside file and the app folder's widgets.xml
			// in place.
			Assert.Equal(new[] { "Widget Uninstalled" }, RunInstaller("-uninstall", "weather"));
			Assert.True(File.Exists(TestApp.Scratch("outside.txt")));
			Assert.True(File.Exists(Path.Combine(app, "widgets.xml")));
		}

		[Fact]
		public void ASimpleConfiguratorWidgetUpgradesAndUninstalls()
		{
			File.WriteAllText(Path.Combine(TestApp.Dir, "custom", "one.txt"), "");
			// The widget uses the shared simple configurator and one Remove rule.
			string simple = "<SimpleConfigurator>City</SimpleConfigurator><Uninstall><Remove Path=\"custom\" FileName=\"one.txt\"/></Uninstall>";
			Assert.True(InstallWidget(Package("v1", "widget_def.xml", string.Format(Weather, "", "1", simple), "weather.png", "weather.swf")), WidgetInstaller.LastError);
			Dialogs.Answer(() => Assert.True(InstallWidget(Package("v2", "widget_def.xml", string.Format(Weather, "", "2", simple), "weather.png", "weather.swf")), WidgetInstaller.LastError),
				dialog => Dialogs.Press(dialog, "Yes"));
			Assert.Equal("2", WidgetEntry("weather").GetAttribute("Version"));

			// Uninstall also drops the widget's entry from simple_config.xml, with its custom file
			// and installed manifest.
			Assert.Equal(new[] { "Widget Uninstalled" }, RunInstaller("-uninstall", "weather"));
			Assert.Null(WidgetEntry("weather"));
			Assert.Empty(Directory.GetFiles(Path.Combine(TestApp.Dir, "installed")));
			Assert.Empty(Directory.GetFiles(Path.Combine(TestApp.Dir, "custom")));
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(TestApp.Dir, "configurators", "simple_config.xml"));
			Assert.Empty(config.SelectNodes("/Configs/Widget"));
		}

		[Fact]
		public void ConfiguratorOptionsCallThePlugInWithTheProvidersLoaded()
		{
			TestApp.AddTestProvider();
			// This test assembly stands in as a widget's configurator; the argument is Type@file
			// wrapped in quotes.
			File.Copy(typeof(TestConfigurator).Assembly.Location, Path.Combine(TestApp.Dir, "configurators", "clock.Configurator.dll"));
			string plugIn = "\"BelteNo.Tests.TestConfigurator@clock.Configurator.dll\"";
			RunInstaller("-conf", plugIn);
			RunInstaller("-confun", plugIn);
			// -conf opens the configurator with the app folder and disposes it; -confun calls
			// Uninstalling with false, then disposes it.
			Assert.Equal(new[] { "Open " + TestApp.Dir, "Dispose", "Uninstalling False", "Dispose" }, TestConfigurator.Calls());
		}
	}
}
