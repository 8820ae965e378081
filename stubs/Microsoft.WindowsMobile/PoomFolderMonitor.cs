// Stand-in for PoomExtensions' PoomFolderMonitor: the PIM store's folder notifications for
// contacts, appointments and tasks, the changes that other programs make, which the store sends to
// a native window. No native window, and so none of these notifications, exists here: it raises
// none, and the store stand-in's item lists report the changes.
using System;
using System.ComponentModel;
using Microsoft.WindowsMobile.PocketOutlook;

namespace PoomExtensions
{
	public class PoomFolderMonitor : IDisposable
	{
		public event ListChangedEventHandler AppointmentListChanged;
		public event ListChangedEventHandler TaskListChanged;
		public event ListChangedEventHandler ContactListChanged;

		public PoomFolderMonitor(OutlookSession session)
		{
		}

		public void Dispose()
		{
			AppointmentListChanged = null;
			TaskListChanged = null;
			ContactListChanged = null;
		}
	}
}
