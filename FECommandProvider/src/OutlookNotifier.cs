/*
 * Bridges Pocket Outlook change notifications to a single FolderChanged event that tags each
 * change with the folder it came from. AddNotification and RemoveNotification keep a per-folder
 * subscriber count. They hook or unhook that folder's handler on both the session's item list and
 * the PoomFolderMonitor only when the count moves between 0 and 1, so every Add needs a matching
 * Remove. GetTasks and GetNextAppointments query the same session and flatten the results into
 * pipe-separated strings.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

using Microsoft.WindowsMobile.PocketOutlook;
using PoomExtensions;

namespace FECommandProvider {
    public enum OutlookFolder {
        Contacts,
        Appointments,
        Tasks,
    }

    /// <summary>
    /// Args is null when the change comes from the appointment timer rather than from a list.
    /// </summary>
    public class OutlookFolderChangedEventArgs : EventArgs {
        OutlookFolder _folder;
        ListChangedEventArgs _args;

        public OutlookFolderChangedEventArgs(OutlookFolder folder, ListChangedEventArgs args) {
            _folder = folder;
            _args = args;
        }

        public OutlookFolder Folder { get { return _folder; } }

        public ListChangedEventArgs Args {
            get { return _args; }
            set { _args = value; }
        }
    }

    public delegate void OutlookFolderChangedEventHandler(object sender, OutlookFolderChangedEventArgs e);

    public class OutlookNotifier : IDisposable {
        /// <summary>
        /// Flags combine: Overdued | DueToday, value 3, selects tasks due today or earlier.
        /// </summary>
        [Flags]
        public enum TaskFilter {
            None = 0x0,
            DueToday = 0x1,
            Overdued = 0x2
        }
        OutlookSession _session;

        PoomFolderMonitor _folderMonitor;

        // Track how many listeners are interested for each OutlookFolder
        int[] NotifCount = new int[3];
        /// <summary>
        /// Guards NotifCount and the handler hooks, while the FolderChanged accessors lock on the
        /// instance instead. NotifCount, just above, is indexed by (int)OutlookFolder: Contacts 0,
        /// Appointments 1, Tasks 2.
        /// </summary>
        object SyncRoot = new object();

        /// <summary>
        /// The three handlers are created once in the constructor and kept, so RemoveNotification
        /// unhooks the same delegate instances that AddNotification hooked.
        /// </summary>
        ListChangedEventHandler TaskHandler;

        ListChangedEventHandler AppointmentHandler;

        ListChangedEventHandler ContactHandler;

        // The AppointmentSnoozed event does not notify when an appointment alarm is
        // snoozed for the first time. To subscribe this, we register a timer
        // notification to see if, at a pre-determined time, there's an
        // appointment that just happened.
        System.Threading.Timer tmr;

        public OutlookNotifier() {
            _session = new OutlookSession();

            _folderMonitor = new PoomFolderMonitor(_session);

            TaskHandler = new ListChangedEventHandler(TaskItems_ListChanged);
            AppointmentHandler = new ListChangedEventHandler(AppointmentsItems_ListChanged);
            ContactHandler = new ListChangedEventHandler(ContactItems_ListChanged);

            // Both the due time and the period are Infinite, so the timer starts disarmed;
            // whenever it fires, UpdateAppointments runs on a thread-pool thread.
            tmr = new System.Threading.Timer(new System.Threading.TimerCallback(UpdateAppointments), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        public OutlookSession Session { get { return _session; } }

        OutlookFolderChangedEventHandler folderChanged;
        /// <summary>
        /// Subscribing here alone delivers nothing; AddNotification must also be called for each
        /// folder wanted.
        /// </summary>
        public event OutlookFolderChangedEventHandler FolderChanged {
            add {
                lock (this) {
                    folderChanged += value;
                }
            }
            remove {
                lock (this) {
                    folderChanged -= value;
                }
            }
        }
        /// <summary>
        /// Example: two Add(Tasks) calls hook TaskHandler once; the first Remove(Tasks) leaves it
        /// hooked and the second unhooks it. A Remove with no earlier Add takes the count to -1,
        /// and the next Add then only reaches 0 and hooks nothing.
        /// </summary>
        public void AddNotification(OutlookFolder t) {
            lock (SyncRoot) {
                NotifCount[(int)t]++;

                // If this is the first listener for this notification, then add the handler
                if (NotifCount[(int)t] == 1) {
                    switch(t) {
                        case OutlookFolder.Appointments:
                            _session.Appointments.Items.ListChanged += AppointmentHandler;
                            _folderMonitor.AppointmentListChanged += AppointmentHandler;
                            break;

                        case OutlookFolder.Tasks:
                            _session.Tasks.Items.ListChanged += TaskHandler;
                            _folderMonitor.TaskListChanged += TaskHandler;
                            break;

                        case OutlookFolder.Contacts:
                            _session.Contacts.Items.ListChanged += ContactHandler;
                            _folderMonitor.ContactListChanged += ContactHandler;
                            break;
                    }
                }
            }
        }

        public void RemoveNotification(OutlookFolder t) {
            lock (SyncRoot) {
                NotifCount[(int)t]--;
                if (NotifCount[(int)t] == 0) {
                    switch(t) {
                        case OutlookFolder.Appointments:
                            _session.Appointments.Items.ListChanged -= AppointmentHandler;
                            _folderMonitor.AppointmentListChanged -= AppointmentHandler;
                            break;

                        case OutlookFolder.Tasks:
                            _session.Tasks.Items.ListChanged -= TaskHandler;
                            _folderMonitor.TaskListChanged -= TaskHandler;
                            break;

                        case OutlookFolder.Contacts:
                            _session.Contacts.Items.ListChanged -= ContactHandler;
                            _folderMonitor.ContactListChanged -= ContactHandler;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Each list handler forwards the original ListChangedEventArgs, tagged with its folder, to
        /// every FolderChanged subscriber on the thread that raised the change.
        /// </summary>
        void TaskItems_ListChanged(object sender, ListChangedEventArgs e) {
            if (folderChanged != null) {
                OutlookFolderChangedEventArgs args = new OutlookFolderChangedEventArgs(OutlookFolder.Tasks, e);
                folderChanged(this, args);
            }
        }

        void AppointmentsItems_ListChanged(object sender, ListChangedEventArgs e) {
            if (folderChanged != null) {
                OutlookFolderChangedEventArgs args = new OutlookFolderChangedEventArgs(OutlookFolder.Appointments, e);
                folderChanged(this, args);
            }
        }
        void ContactItems_ListChanged(object sender, ListChangedEventArgs e) {
            if (folderChanged != null) {
                OutlookFolderChangedEventArgs args = new OutlookFolderChangedEventArgs(OutlookFolder.Contacts, e);
                folderChanged(this, args);
            }
        }

        /// <summary>
        /// Raises an Appointments change with null Args, so subscribers must not assume Args is
        /// set.
        /// </summary>
        void UpdateAppointments(object o) {
            if (folderChanged != null) {
                OutlookFolderChangedEventArgs args = new OutlookFolderChangedEventArgs(OutlookFolder.Appointments, null);
                folderChanged(this, args);
            }
        }

        /// <summary>
        /// Returns "|Subject|StartDate|DueDate" for each incomplete task matching the filter, with
        /// dates in format or MM/dd/yyyy, or a single "|" when none match.
        /// </summary>
        public string GetTasks(TaskFilter f, string format, bool SortByStart) {
            if (format == null) format = "MM/dd/yyyy";

            string ret = "";

            // Generate the restriction string
            string r = "[DueDate] ";
            // The "<" check comes before "=" so that both flags produce "<=": Overdued alone gives
            // "[DueDate] <", DueToday alone "[DueDate] =", and both "[DueDate] <=". The compared
            // date is today's short date string in the current culture.
            if ((f & TaskFilter.Overdued) != TaskFilter.None) r += "<";
            if ((f & TaskFilter.DueToday) != TaskFilter.None) r += "=";
            r += " \"" + DateTime.Now.ToShortDateString() + "\" AND [Complete] = FALSE";

            // Restrict the task list to view only what we need
            TaskCollection c = _session.Tasks.Items.Restrict(r);

            // The empty result returns early but still disposes the collection.
            if (c.Count == 0) {
                c.Dispose();
                return "|";
            }

            // Sort the collection appropriately
            if (SortByStart) c.Sort("StartDate", false);
            else c.Sort("DueDate", false);

            // Subjects are inserted as they are, so a subject containing "|" shifts the fields
            // that a reader splits out.
            foreach (Microsoft.WindowsMobile.PocketOutlook.Task t in c) {
                ret += "|" + t.Subject + "|" + t.StartDate.ToString(format) + "|" + t.DueDate.ToString(format);
            }

            c.Dispose();

            return ret;
        }

        /// <summary>
        /// The next count appointments from now in start order, as "|Subject|Start" each, the date
        /// in the given format or MM/dd/yyyy; a single "|" when there is none.
        /// </summary>
        public string GetNextAppointments(int count, string format) {
            if (format == null) format = "MM/dd/yyyy";

            // Keeps only appointments starting now or later, compared against the current time
            // formatted in the current culture.
            AppointmentCollection c = _session.Appointments.Items.Restrict("[Start] >= \"" + DateTime.Now.ToString() + "\"");
            c.Sort("Start", false);

            System.Collections.Generic.List<Ocurrence> next = new System.Collections.Generic.List<Ocurrence>();
            foreach (Appointment a in c) {
                // The count check sits at the top of the loop: count 0 returns "|" without reading
                // any item, and a negative count never matches, so every upcoming appointment is
                // listed.
                if (next.Count == count) break;
                Ocurrence o = new Ocurrence();
                o.Start = a.Start;
                o.Subject = a.Subject;
                next.Add(o);
            }
            // The needed fields were copied into Ocurrence objects, so the collection can be
            // disposed before the string is built.
            c.Dispose();

            if (next.Count == 0) return "|";

            string ret = "";
            foreach (Ocurrence o in next) {
                ret += "|" + o.Subject + "|" + o.Start.ToString(format);
            }
            return ret;
        }

        #region IDisposable Members

        /// <summary>
        /// Frees the session, its folder monitor and the appointment timer.
        /// </summary>
        public void Dispose() {
            // The timer goes first so it schedules no further callbacks that would raise
            // FolderChanged after the session is gone.
            tmr.Dispose();
            if (_session != null) _session.Dispose();
            if (_folderMonitor != null) _folderMonitor.Dispose();
        }

        #endregion
    }
}
