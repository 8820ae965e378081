// Stand-in for Microsoft.WindowsMobile.PocketOutlook, the phone's PIM store and messaging. The store
// is the plain XML file pim.xml in the app folder:
//   <Pim><Contacts><Contact Oid FileAs Mobile Home Home2 Business Business2 Picture/></Contacts>
//   <Appointments><Appointment Oid Subject Start/></Appointments>
//   <Tasks><Task Oid Subject StartDate DueDate Complete/></Tasks></Pim>
// (dates as 2026-12-24T10:00:00, Picture a file in the app folder). Restrict evaluates restrictions
// such as "[Oid]=3" or "[DueDate] <= \"12/24/2026\" AND [Complete] = FALSE"; a session's folder
// items raise ListChanged when their part of the file changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Microsoft.WindowsMobile.PocketOutlook
{
	public class ItemId
	{
		private int oid;

		internal ItemId(int oid)
		{
			this.oid = oid;
		}

		internal int Oid
		{
			get { return oid; }
		}

		public override string ToString()
		{
			return oid.ToString(CultureInfo.InvariantCulture);
		}
	}

	public abstract class PimItem
	{
		internal XmlElement Element;

		public ItemId ItemId
		{
			get { return new ItemId(int.Parse(Element.GetAttribute("Oid"), CultureInfo.InvariantCulture)); }
		}

		internal string Text(string name)
		{
			return Element.HasAttribute(name) ? Element.GetAttribute(name) : null;
		}

		internal DateTime Date(string name)
		{
			return DateTime.Parse(Element.GetAttribute(name), CultureInfo.InvariantCulture);
		}
	}

	public class Contact : PimItem
	{
		public string FileAs { get { return Text("FileAs"); } }
		public string MobileTelephoneNumber { get { return Text("Mobile"); } }
		public string HomeTelephoneNumber { get { return Text("Home"); } }
		public string Home2TelephoneNumber { get { return Text("Home2"); } }
		public string BusinessTelephoneNumber { get { return Text("Business"); } }
		public string Business2TelephoneNumber { get { return Text("Business2"); } }

		public Bitmap Picture
		{
			get
			{
				string file = Text("Picture");
				return file == null ? null : new Bitmap(Path.Combine(PimStore.Folder, file.Replace('\\', Path.DirectorySeparatorChar)));
			}
		}
	}

	public class Appointment : PimItem
	{
		public string Subject { get { return Text("Subject"); } }
		public DateTime Start { get { return Date("Start"); } }
	}

	public class Task : PimItem
	{
		public string Subject { get { return Text("Subject"); } }
		public DateTime StartDate { get { return Date("StartDate"); } }
		public DateTime DueDate { get { return Date("DueDate"); } }
		public bool Complete { get { return Text("Complete") == "true"; } }
	}

	/// <summary>
	/// The store file, read anew whenever it has changed.
	/// </summary>
	internal static class PimStore
	{
		public static string Folder
		{
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}

		public static string FileName
		{
			get { return Path.Combine(Folder, "pim.xml"); }
		}

		/// <summary>
		/// The elements of one folder of the store, such as Contacts.
		/// </summary>
		public static List<XmlElement> Read(string folder, out string text)
		{
			XmlDocument doc = new XmlDocument();
			text = "";
			if (File.Exists(FileName))
			{
				for (int tries = 0; ; tries++)
				{
					try
					{
						doc.Load(FileName);
						break;
					}
					catch (Exception)
					{
						// The file may be caught while it is being written.
						if (tries == 5)
							throw;
						Thread.Sleep(50);
					}
				}
			}
			XmlNode node = doc.DocumentElement == null ? null : doc.DocumentElement.SelectSingleNode(folder);
			if (node == null)
				return new List<XmlElement>();
			text = node.OuterXml;
			return node.ChildNodes.OfType<XmlElement>().ToList();
		}
	}

	public class PimItemCollection<T> : IEnumerable<T>, IDisposable where T : PimItem, new()
	{
		private const int PollMilliseconds = 200;
		private string folder;
		private List<T> items;
		private string text;
		private Timer timer;
		private ListChangedEventHandler listChanged;

		internal PimItemCollection(string folder, List<T> items)
		{
			this.folder = folder;
			this.items = items;
		}

		/// <summary>
		/// A folder's live item list, read from the store.
		/// </summary>
		internal PimItemCollection(string folder)
		{
			this.folder = folder;
			items = Load(out text);
		}

		private List<T> Load(out string folderText)
		{
			return PimStore.Read(folder, out folderText).Select(e => new T { Element = e }).ToList();
		}

		public event ListChangedEventHandler ListChanged
		{
			add
			{
				lock (this)
				{
					listChanged += value;
					if (timer == null)
						timer = new Timer(Poll, null, PollMilliseconds, PollMilliseconds);
				}
			}
			remove
			{
				lock (this)
				{
					listChanged -= value;
				}
			}
		}

		private void Poll(object state)
		{
			string now;
			List<T> loaded;
			try
			{
				loaded = Load(out now);
			}
			catch (Exception)
			{
				return;
			}
			ListChangedEventHandler handler;
			lock (this)
			{
				if (now == text)
					return;
				text = now;
				items = loaded;
				handler = listChanged;
			}
			if (handler != null)
				handler(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
		}

		public int Count
		{
			get { return items.Count; }
		}

		public T this[int index]
		{
			get { return items[index]; }
		}

		internal List<T> Matching(string restriction)
		{
			// A folder's live list reads the store as it is now; a restricted list keeps its items.
			string now;
			return (text != null ? Load(out now) : items).Where(item => Restriction.Matches(item, restriction)).ToList();
		}

		internal string Folder
		{
			get { return folder; }
		}

		public void Sort(string property, bool descending)
		{
			Func<T, object> key = item => typeof(T).GetProperty(property).GetValue(item, null);
			items = (descending ? items.OrderByDescending(key) : items.OrderBy(key)).ToList();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Dispose()
		{
			lock (this)
			{
				if (timer != null)
				{
					timer.Dispose();
					timer = null;
				}
			}
		}
	}

	public class ContactCollection : PimItemCollection<Contact>
	{
		internal ContactCollection(string folder) : base(folder) { }
		internal ContactCollection(string folder, List<Contact> items) : base(folder, items) { }

		public ContactCollection Restrict(string restriction)
		{
			return new ContactCollection(Folder, Matching(restriction));
		}
	}

	public class AppointmentCollection : PimItemCollection<Appointment>
	{
		internal AppointmentCollection(string folder) : base(folder) { }
		internal AppointmentCollection(string folder, List<Appointment> items) : base(folder, items) { }

		public AppointmentCollection Restrict(string restriction)
		{
			return new AppointmentCollection(Folder, Matching(restriction));
		}
	}

	public class TaskCollection : PimItemCollection<Task>
	{
		internal TaskCollection(string folder) : base(folder) { }
		internal TaskCollection(string folder, List<Task> items) : base(folder, items) { }

		public TaskCollection Restrict(string restriction)
		{
			return new TaskCollection(Folder, Matching(restriction));
		}
	}

	/// <summary>
	/// Evaluates a restriction: clauses "[Property] op value" joined by AND, op one of = &lt;&gt; &lt;
	/// &lt;= &gt; &gt;=, value a number, TRUE or FALSE, or a quoted text or date.
	/// </summary>
	internal static class Restriction
	{
		private static readonly Regex Clause = new Regex("^\\[(\\w+)\\]\\s*(<=|>=|<>|=|<|>)\\s*(.+)$");

		public static bool Matches(PimItem item, string restriction)
		{
			// Clauses are split only on AND here. An OR, which the real restriction syntax
			// accepts, ends up inside a clause's value.
			foreach (string clause in Regex.Split(restriction, "\\s+AND\\s+", RegexOptions.IgnoreCase))
			{
				Match m = Clause.Match(clause.Trim());
				if (!m.Success)
					throw new ArgumentException("Invalid restriction: " + restriction);
				object value = m.Groups[1].Value == "Oid" ? item.ItemId.Oid : item.GetType().GetProperty(m.Groups[1].Value).GetValue(item, null);
				string literal = m.Groups[3].Value.Trim().Trim('"');
				object other;
				if (value is DateTime)
					other = DateTime.Parse(literal, CultureInfo.CurrentCulture);
				else if (value is bool)
					other = literal.ToUpperInvariant() == "TRUE";
				else if (value is int)
					other = int.Parse(literal, CultureInfo.InvariantCulture);
				else
					other = literal;
				int order = ((IComparable)value).CompareTo(other);
				switch (m.Groups[2].Value)
				{
					case "=": if (order != 0) return false; break;
					case "<>": if (order == 0) return false; break;
					case "<": if (order >= 0) return false; break;
					case "<=": if (order > 0) return false; break;
					case ">": if (order <= 0) return false; break;
					case ">=": if (order < 0) return false; break;
				}
			}
			return true;
		}
	}

	public class ContactFolder
	{
		private ContactCollection items = new ContactCollection("Contacts");
		public ContactCollection Items { get { return items; } }
	}

	public class AppointmentFolder
	{
		private AppointmentCollection items = new AppointmentCollection("Appointments");
		public AppointmentCollection Items { get { return items; } }
	}

	public class TaskFolder
	{
		private TaskCollection items = new TaskCollection("Tasks");
		public TaskCollection Items { get { return items; } }
	}

	public class OutlookSession : IDisposable
	{
		private ContactFolder contacts = new ContactFolder();
		private AppointmentFolder appointments = new AppointmentFolder();
		private TaskFolder tasks = new TaskFolder();
		private SmsAccount smsAccount = new SmsAccount();

		public ContactFolder Contacts { get { return contacts; } }
		public AppointmentFolder Appointments { get { return appointments; } }
		public TaskFolder Tasks { get { return tasks; } }
		public SmsAccount SmsAccount { get { return smsAccount; } }

		public void Dispose()
		{
			contacts.Items.Dispose();
			appointments.Items.Dispose();
			tasks.Items.Dispose();
		}
	}

	public class SmsAccount
	{
		public string Name
		{
			get { return "SMS"; }
		}
	}

	public class Recipient
	{
		private string name;

		public Recipient(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}
	}

	public abstract class Message
	{
		public DateTime LastModified { get; internal set; }
		internal string MessageClass;
		internal string BodyText;
		internal string SenderName;
	}

	public class SmsMessage : Message
	{
		public Recipient From
		{
			get { return new Recipient(SenderName); }
		}

		public string Body
		{
			get { return BodyText; }
		}
	}

	/// <summary>
	/// The phone's messaging program: what it is asked to show is written to standard error.
	/// </summary>
	public static class MessagingApplication
	{
		public static void SwitchToAccount(SmsAccount account)
		{
			Console.Error.WriteLine("MessagingApplication.SwitchToAccount account=" + account.Name);
		}

		public static void DisplayComposeForm(string accountName, string recipients)
		{
			Console.Error.WriteLine("MessagingApplication.DisplayComposeForm account=" + accountName + " to=" + recipients);
		}
	}
}
