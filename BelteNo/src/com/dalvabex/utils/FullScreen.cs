using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Platform;

namespace src.com.dalvabex.utils
{
	/// <summary>
	/// Hides and shows the task bar, the input panel button and the start icon around a form.
	/// </summary>
	public class FullScreen
	{
		[DllImport("aygshell.dll")]
		private static extern bool SHFullScreen(IntPtr hwnd, FullScreenFlags state);

		public static void StartFullScreen(Form form)
		{
			form.WindowState = FormWindowState.Maximized;
			if (PlatformDetection.IsPocketPC())
			{
				SHFullScreen(form.Handle, FullScreenFlags.HideTaskbar | FullScreenFlags.HideSipButton | FullScreenFlags.HideStartIcon);
			}
		}

		public static void StopFullScreen(Form form)
		{
			form.WindowState = FormWindowState.Normal;
			if (PlatformDetection.IsPocketPC())
			{
				SHFullScreen(form.Handle, FullScreenFlags.ShowTaskbar | FullScreenFlags.ShowSipButton | FullScreenFlags.ShowStartIcon);
			}
		}
	}
}
