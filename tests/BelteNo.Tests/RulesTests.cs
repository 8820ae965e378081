/*
 * Checks the rules that commands rely on: how provider files load and report errors, how widget
 * layouts order, save and reload their entries, how settings batches commit or roll back, and how
 * FEThreadPool holds, releases or drops queued work. Before each fact, the constructor lays the
 * shipped data over the test folder and points ConfigProvider at it, so no fact sees files that
 * another fact wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BelteNo.Config;
using Xunit;

namespace BelteNo.Tests
{
	/// <summary>
	/// The rules and error paths that the programs' commands rest on.
	/// </summary>
	public class RulesTests
	{
		public RulesTests()
		{
			TestApp.Reset();
			// Set after Reset so that configuration reads and writes go to the freshly copied
			// files.
			ConfigProvider.AppPath = TestApp.Dir;
		}

		[Fact]
		public void ProviderLoadReportsBadEntriesAndGoesOn()
		{
			string file = TestApp.Scratch("providers.xml");
			// Four entries: one without Type, one whose assembly is absent, one whose type is
			// absent, and one valid entry. The first three are expected to give the three
			// messages, and the fourth loads.
			File.WriteAllText(file, "<Providers><Provider Assembly=\"x.dll\"/><Provider Type=\"A\" Assembly=\"missing.dll\"/>"
				+ "<Provider Type=\"Missing.Type\" Assembly=\"BelteNo.Tests.dll\"/>"
				+ "<Provider Type=\"BelteNo.Tests.TestProvider\" Assembly=\"BelteNo.Tests.dll\"/></Providers>");
			// Copies the test assembly into the providers folder, which is the folder passed as
			// Load's second argument.
			TestApp.AddTestProvider();
			AxShockwaveFlashObjects.AxShockwaveFlash flash = new AxShockwaveFlashObjects.AxShockwaveFlash();
			CommandsContainer container = new CommandsContainer(flash, TestApp.Dir, null);
			string[] messages = Dialogs.Answer(() => container.Load(file, TestApp.Dir + "\\providers"), dialog => dialog.Close()).ToArray();
			Assert.Equal(3, messages.Length);
			Assert.StartsWith("Missing Type on Provider definition. Line:", messages[0]);
			Assert.StartsWith("LOAD:", messages[1]);
			Assert.StartsWith("LOAD:", messages[2]);
			container.HandleCommand("TEST_CMD", "x");
			// The "caller" suffix shows that DoFSCommand ran on the calling thread, not on a pool
			// thread.
			Assert.Equal("TEST_CMD\tx,caller", flash.GetVariable("_level0.LastEvent"));
			// Truncated XML makes parsing fail, which should produce the single "Error reading"
			// dialog.
			File.WriteAllText(file, "<Providers><Provider");
			Assert.Equal("Error reading " + file, Dialogs.Message(() => new CommandsContainer(null, TestApp.Dir, null).Load(file, TestApp.Dir)));
		}

		[Fact]
		public void LayoutKeepsOneEntryPerWidgetInStackingOrder()
		{
			WidgetsLayout layout = new WidgetsLayout("l[3]0");
			Assert.False(layout.Changed("aW", "1", "2"));
			Assert.False(layout.Changed("bW", "3", "4"));
			// Changed returns false when a widget is added and true when an existing one is
			// replaced. The replaced entry moves to the end, which is why bW comes before aW
			// below.
			Assert.True(layout.Changed("aW", "5", "6"));
			layout.BackgroundFile = "bg.jpg";
			layout.set = "3";
			Assert.Equal("bg.jpg;3;bW;3;4;aW;5;6", layout.GenerateApply());
			layout.Remove("bW");
			// Removing a name that is not present is expected to change nothing.
			layout.Remove("nothing");
			layout.Preserve(TestApp.Dir);

			WidgetsLayout loaded = new WidgetsLayout("l[3]0");
			loaded.set = "3";
			Assert.True(loaded.Load(TestApp.Dir));
			Assert.Equal("bg.jpg;3;aW;5;6", loaded.GenerateApply());
			loaded.Name = "l[9]0";
			// No file was preserved under "l[9]0", so Load returns false and the entries loaded
			// earlier are cleared.
			Assert.False(loaded.Load(TestApp.Dir));
			Assert.False(loaded.Contains("aW"));
		}

		[Fact]
		public void SettingsBatchSavesOnlyWhenAskedTo()
		{
			MainConfigProvider.Begin(false);
			MainConfigProvider.SetConfig("Quality", "low");
			Assert.Equal("low", MainConfigProvider.GetConfig("Quality"));
			MainConfigProvider.End();
			// End after Begin(false) discards the batch, so the shipped value "high" comes back.
			Assert.Equal("high", MainConfigProvider.GetConfig("Quality"));
			MainConfigProvider.Begin(true);
			MainConfigProvider.SetConfig("Quality", "low");
			MainConfigProvider.SetConfig("New", "1");
			MainConfigProvider.End();
			Assert.Equal("low", MainConfigProvider.GetConfig("Quality"));
			Assert.Equal("1", MainConfigProvider.GetConfig("New"));
			// Names are case-sensitive, and an unknown name reads as "".
			Assert.Equal("", MainConfigProvider.GetConfig("new"));
		}

		[Fact]
		public void ThreadPoolHoldsWorkWhileWaitingAndResumesOrFlushesIt()
		{
			// Reruns the static constructor so that pool state left by other tests is reset.
			typeof(FEThreadPool).TypeInitializer.Invoke(null, null);
			int done = 0;
			FEThreadPool.WaitForAll(false);
			FEThreadPool.QueueUserWorkItem(o => Interlocked.Increment(ref done), null);
			Thread.Sleep(200);
			Assert.Equal(0, done);
			FEThreadPool.Resume(false);
			// Polls for up to 100 × 20 ms = 2 s for the released item to run.
			for (int i = 0; i < 100 && done == 0; i++)
				Thread.Sleep(20);
			Assert.Equal(1, done);
			FEThreadPool.WaitForAll(false);
			FEThreadPool.QueueUserWorkItem(o => Interlocked.Increment(ref done), null);
			// Resume(true) drops the held item, so done stays at 1.
			FEThreadPool.Resume(true);
			Thread.Sleep(200);
			Assert.Equal(1, done);
			// An item handed to the pool and not yet started is waited for too.
			FEThreadPool.QueueUserWorkItem(o => { Thread.Sleep(300); Interlocked.Increment(ref done); }, null);
			FEThreadPool.WaitForAll(true);
			Assert.Equal(2, done);
		}
	}
}
