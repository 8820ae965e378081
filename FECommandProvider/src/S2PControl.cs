/*
 * Remote-controls an external player whose window is titled "S2P" by sending it WM_COMMAND
 * messages. It reads the player's playback status, title and album from its key under
 * HKEY_CURRENT_USER. Play, Pause, Next and Prev serialize on one static lock. When Play finds no
 * window, it locates the player once, caches the path in S2PPath and starts it.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using Microsoft.WindowsCE.Forms;

namespace FECommandProvider
{
	public class S2PControl {
		const int WM_COMMAND = 0x0111;

		[DllImport("coredll.dll", EntryPoint="SHGetSpecialFolderPath")]
		static extern int SHGetSpecialFolderPath(IntPtr hwndOwner, System.Text.StringBuilder lpszPath, int nFolder, bool fCreate);

		static object SyncRoot = new object();
		/// <summary>
		/// null means not yet searched and "" means searched and not found, so the search and its
		/// message box happen at most once per process.
		/// </summary>
		static string S2PPath = null;

		public static void Play() {
			lock(SyncRoot) {
				// Play sends command 301, the same as Pause; only when no S2P window exists does
				// it fall through to launching the player.
				if (!SendMsg(301)) {
					if (S2PPath == null) {
						// If not, check for the default install location
						System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
						// Tries, in order, s2p.exe under the special folder returned here,
						// \Windows\s2p.lnk, then s2p.lnk in the application directory; the first
						// existing path wins.
						SHGetSpecialFolderPath(IntPtr.Zero, sb, 0x26, false);
						string s = sb.ToString() + "\\S2P\\s2p.exe";
						if (File.Exists(s)) {
							S2PPath = s;
						}
						else {
							s = "\\Windows\\s2p.lnk";
							if (File.Exists(s)) {
								S2PPath = s;
							}
							else {
								s = BelteNo.Config.ConfigProvider.AppPath + "\\s2p.lnk";
								if (File.Exists(s)) {
									S2PPath = s;
								}
								else {
									// The message box is shown while SyncRoot is held, so other
									// control calls wait until it is closed.
									MessageBox.Show("Cannot find S2P application.");
									S2PPath = "";
								}
							}
						}
					}
					if (S2PPath != "") {
						BelteNo.ProcessStarter.Execute(S2PPath, "");
					}
				}
			}
		}

		public static void Pause() {
			lock(SyncRoot) {
				SendMsg(301);
			}
		}

		public static void Next() {
			lock(SyncRoot) {
				SendMsg(302);
			}
		}

		public static void Prev() {
			lock (SyncRoot) {
				SendMsg(303);
			}
		}
		/// <summary>
		/// Returns true as soon as the message is sent, without looking at the player's reply, and
		/// false when no window titled "S2P" exists.
		/// </summary>
		static bool SendMsg(int num) {
			IntPtr hWnd = BelteNo.Win32.FindWindow(null, "S2P");
			if (hWnd != IntPtr.Zero) {
				Microsoft.WindowsCE.Forms.Message msg = new Microsoft.WindowsCE.Forms.Message();
				msg.HWnd = hWnd;
				msg.Msg = WM_COMMAND;
				msg.WParam = new IntPtr(num);
				msg.LParam = IntPtr.Zero;

				MessageWindow.SendMessage(ref msg);

				return true;
			}

			return false;

		}
		public static bool IsPlaying() {
			RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\SampleDev\S2P", false);
			bool PlayStatus = false;
			if (rk != null) {
				// True when the key exists and Status is 0 or absent, since the default is 0; a
				// missing key gives false.
				PlayStatus = ((int)rk.GetValue("Status", 0)) == 0;
				rk.Close();
			}

			return PlayStatus;
		}

		/// <summary>
		/// Returns "" when the key or the CurrentTitle value is missing; CurrentAlbum below works
		/// the same way.
		/// </summary>
		public static string CurrentTitle() {
			RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\SampleDev\S2P", false);
			string title = "";
			if (rk != null) {
				title = (string)rk.GetValue("CurrentTitle", "");
				rk.Close();
			}

			return title;
		}

		public static string CurrentAlbum() {
			RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\SampleDev\S2P", false);
			string title = "";
			if (rk != null) {
				title = (string)rk.GetValue("CurrentAlbum", "");
				rk.Close();
			}

			return title;
		}
	}
}
