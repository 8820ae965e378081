// Stand-in for Microsoft.WindowsMobile.Forms.ChooseContactDialog: a plain dialog that lists the
// contacts of the PIM store (pim.xml) to pick one.
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.WindowsMobile.PocketOutlook;

namespace Microsoft.WindowsMobile.Forms
{
	public class ChooseContactDialog : Form
	{
		private ListBox list = new ListBox();
		private Contact[] contacts;

		/// <summary>
		/// Both values are stored but never read in this stub. The real dialog uses them to shape
		/// its choices.
		/// </summary>
		public bool ChooseContactOnly { get; set; }
		public bool HideNew { get; set; }
		public Contact SelectedContact { get; private set; }

		public string SelectedContactName
		{
			get { return SelectedContact == null ? null : SelectedContact.FileAs; }
		}

		public ChooseContactDialog()
		{
			Text = "Choose Contact";
			ClientSize = new System.Drawing.Size(240, 268);
			list.Dock = DockStyle.Fill;
			Controls.Add(list);
			MainMenu menu = new MainMenu();
			menu.MenuItems.Add(new MenuItem("Select", delegate
			{
				if (list.SelectedIndex < 0)
					return;
				SelectedContact = contacts[list.SelectedIndex];
				DialogResult = DialogResult.OK;
			}));
			menu.MenuItems.Add(new MenuItem("Cancel", delegate { DialogResult = DialogResult.Cancel; }));
			Menu = menu;
			using (OutlookSession session = new OutlookSession())
			{
				contacts = session.Contacts.Items.ToArray();
			}
			list.Items.AddRange(contacts.Select(c => (object)c.FileAs).ToArray());
		}
	}
}
