// Stand-in for Microsoft.WindowsCE.Forms, the device's window messaging: there are no native
// windows here, so SendMessage writes the message it was asked to send to standard error.
using System;

namespace Microsoft.WindowsCE.Forms
{
	public struct Message
	{
		public IntPtr HWnd { get; set; }
		public int Msg { get; set; }
		public IntPtr WParam { get; set; }
		public IntPtr LParam { get; set; }
	}

	public class MessageWindow
	{
		public static void SendMessage(ref Message m)
		{
			Console.Error.WriteLine("SendMessage hwnd=" + m.HWnd + " msg=0x" + m.Msg.ToString("x") + " wparam=" + m.WParam + " lparam=" + m.LParam);
		}
	}
}
