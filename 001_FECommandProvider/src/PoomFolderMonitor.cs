using System;
using System.ComponentModel;
using Microsoft.WindowsMobile.PocketOutlook;

namespace PoomExtensions
{
	/// <summary>
	/// Raises the PIM store's folder notifications for appointments and tasks: the changes that other
	/// programs make, which the store sends to a native window. No native window, and so none of
	/// these notifications, exists on this machine; the session's own item lists report changes.
	/// </summary>
	public class PoomFolderMonitor : IDisposable
	{
		public event ListChangedEventHandler AppointmentListChanged;
		public event ListChangedEventHandler TaskListChanged;

		public PoomFolderMonitor(OutlookSession session)
		{
		}

		public void Dispose()
		{
			AppointmentListChanged = null;
			TaskListChanged = null;
		}
	}
}
