// Stand-in for Microsoft.WindowsMobile.PocketOutlook.MessageInterception, the phone's incoming-SMS
// hook. An incoming SMS is a text file put into the app folder's sms_inbox folder: its first line is
// the sender, the rest the text. The interceptor takes each new file, counts it as unread in the
// state broker's MessagingSmsUnread, and raises MessageReceived when the message meets its condition.
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Microsoft.WindowsMobile.Status;

namespace Microsoft.WindowsMobile.PocketOutlook.MessageInterception
{
	public enum InterceptionAction
	{
		Notify
	}

	public enum MessageProperty
	{
		MessageClass
	}

	public enum MessagePropertyComparisonType
	{
		Contains
	}

	public class MessageCondition
	{
		public MessagePropertyComparisonType ComparisonType { get; set; }
		public MessageProperty Property { get; set; }
		public string ComparisonValue { get; set; }
		public bool CaseSensitive { get; set; }

		/// <summary>
		/// Whether the message's class contains the value.
		/// </summary>
		internal bool Matches(Message message)
		{
			StringComparison comparison = CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			return message.MessageClass.IndexOf(ComparisonValue ?? "", comparison) >= 0;
		}
	}

	public class MessageInterceptorEventArgs : EventArgs
	{
		private Message message;

		public MessageInterceptorEventArgs(Message message)
		{
			this.message = message;
		}

		public Message Message
		{
			get { return message; }
		}
	}

	public delegate void MessageInterceptorEventHandler(object sender, MessageInterceptorEventArgs e);

	public class MessageInterceptor : IDisposable
	{
		private const int PollMilliseconds = 200;
		private Timer timer;

		public MessageCondition MessageCondition { get; set; }
		public event MessageInterceptorEventHandler MessageReceived;

		public MessageInterceptor(InterceptionAction action, bool useFormThread)
		{
			timer = new Timer(Poll, null, PollMilliseconds, PollMilliseconds);
		}

		public static string Inbox
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sms_inbox"); }
		}

		private void Poll(object state)
		{
			if (!Directory.Exists(Inbox))
				return;
			string[] files = Directory.GetFiles(Inbox);
			Array.Sort(files);
			foreach (string file in files)
			{
				string[] lines;
				try
				{
					lines = File.ReadAllLines(file);
					File.Delete(file);
				}
				catch (IOException)
				{
					continue;
				}
				SmsMessage sms = new SmsMessage();
				sms.MessageClass = "IPM.SMStext";
				sms.SenderName = lines.Length > 0 ? lines[0] : "";
				sms.BodyText = string.Join("\n", lines, Math.Min(1, lines.Length), Math.Max(0, lines.Length - 1));
				sms.LastModified = DateTime.Now;
				Registry.SetValue(SystemState.StateKey, SystemProperty.MessagingSmsUnread.ToString(), SystemState.MessagingSmsUnread + 1, RegistryValueKind.DWord);
				MessageInterceptorEventHandler received = MessageReceived;
				if (received != null && (MessageCondition == null || MessageCondition.Matches(sms)))
					received(this, new MessageInterceptorEventArgs(sms));
			}
		}

		public void Dispose()
		{
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}
		}
	}
}
