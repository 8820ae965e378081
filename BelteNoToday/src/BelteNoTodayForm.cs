/*
 * Hosts the home-screen control inside a borderless form and, before showing it, installs any
 * widget or provider archives waiting in the install folder. On load the form passes its handle to
 * a native window, then either builds the control at once or, when .zip files are present, shows a
 * progress bar and runs DoImport on a background thread. DoImport unpacks each archive to a temp
 * folder, hands its definition file to WidgetInstaller, and marshals progress and completion back
 * to the UI thread through Invoke. Finished stops the worker and builds the control, whose
 * Initialized event is relayed to ControlInitialized subscribers.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using Ionic.Utils.Zip;
using BelteNo;
using BelteNo.Config;
using BelteNoToday.Properties;

namespace BelteNoToday
{
    public class BelteNoTodayForm : Form
    {
        /// <summary>
        /// Handle of a native window supplied by the caller; IntPtr.Zero means no window is told
        /// about this form.
        /// </summary>
        private IntPtr hWndNative;
        public WindowHook hook;
        public BelteNoControl FEWControl;
        private ProgressBar ImportProgress;
        private Label label1;
        private Label LblDone;
        
        private delegate void FinishedDelegate();
        private delegate void ProgressDelegate();
        private delegate void ProgressResetDelegate(string t);

        public BelteNoTodayForm(IntPtr hWndNative)
        {
            this.hWndNative = hWndNative;
            InitializeComponent();
        }

        /// <summary>
        /// The hosted control is disposed before the base form, and nulling the field keeps a
        /// second Dispose call from touching it again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (FEWControl != null)
            {
                FEWControl.Dispose();
                FEWControl = null;
            }
            base.Dispose(disposing);
        }

        protected override void OnLoad(EventArgs e)
        {
            Microsoft.WindowsCE.Forms.Message m;
            string appPath = ConfigProvider.AppPath;


            this.FormBorderStyle = FormBorderStyle.None;
            
            // Sends the native window a message carrying this form's handle in LParam; reading
            // this.Handle creates the window handle if it does not exist yet.
            if (hWndNative != IntPtr.Zero)
            {
                m = new Microsoft.WindowsCE.Forms.Message();
                m.HWnd = hWndNative;
                m.Msg = 0x4d2;
                m.LParam = this.Handle;
                m.WParam = IntPtr.Zero;

                MessageWindow.SendMessage(ref m);
            }

            // See if we need to import any new widgets
            if (System.IO.Directory.Exists(appPath + "\\install") &&
                System.IO.Directory.GetFiles(appPath + "\\install", "*.zip").Length > 0)
            {
                // We have work to do
                DoThreading();              
            }
            else
            {
                // No archives are pending, so the control is built straight away; on the import
                // path Finished builds it instead.
                FEWControl = new BelteNoControl();     
                FEWControl.Dock = DockStyle.Fill;
                FEWControl.Initialized += new EventHandler(c_Initialized);
                this.Controls.Add(FEWControl);
            }
            

            base.OnLoad(e);
        }

        private EventHandler controlInitialized;

        /// <summary>
        /// Both accessors are synchronized on the form instance, so adding and removing handlers
        /// from different threads cannot lose an update.
        /// </summary>
        public event EventHandler ControlInitialized
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                controlInitialized += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                controlInitialized -= value;
            }
        }
        /// <summary>
        /// Relays the hosted control's Initialized event with its original sender; the handler list
        /// is copied to a local first, so a handler removed between the null check and the call
        /// cannot leave a null delegate to invoke.
        /// </summary>
        private void c_Initialized(object sender, EventArgs e)
        {
            EventHandler EC = controlInitialized;
            if (EC != null)
            {
                EC(sender, e);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Left empty on purpose: it prevents screen flicker during touch dialog draws.
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // BelteNoTodayForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(240, 294);
            this.Name = "BelteNoTodayForm";
            this.ResumeLayout(false);

        }

        #region Import

        private Thread workerThread = null;

        /// <summary>
        /// Runs on the worker thread started by DoThreading, and only when OnLoad found .zip files
        /// in the install folder.
        /// </summary>
        private void DoImport() 
        {
            Dictionary<string, PInfo> providers = null;
            Dictionary<string, WInfo> widgets = null;
            string[] files = null;
            ZipFile zfile;
            int fileCount = 0;
            string appPath = ConfigProvider.AppPath;

            // If either list cannot be read, nothing is imported; the home screen still starts.
            providers = WidgetInstaller.GetProviders();
            if (providers != null)
                widgets = WidgetInstaller.GetWidgets();
            if (widgets != null)
                files = System.IO.Directory.GetFiles(appPath + "\\install", "*.zip");

            if (!System.IO.Directory.Exists(appPath + "\\install"))
                System.IO.Directory.CreateDirectory(appPath + "\\install");

            if (!System.IO.Directory.Exists(appPath + "\\installed"))
                System.IO.Directory.CreateDirectory(appPath + "\\installed");

            if (files != null  && files.Length > 0)
            {
                foreach (string fName in files)
                {
                    zfile = null;
                    fileCount++;
                    // Each archive is unpacked into a fresh temp folder, deleted with its contents
                    // first, so files left by the previous archive cannot be taken for this one's
                    // definition file.
                    string tempPath = appPath + "\\install\\temp";

                    if (System.IO.Directory.Exists(tempPath))
                        System.IO.Directory.Delete(tempPath, true);

                    System.IO.Directory.CreateDirectory(appPath + "\\install\\temp");

                    try
                    {
                        zfile = ZipFile.Read(fName);

                        // Every entry name is checked before anything is extracted, so an archive
                        // with a single bad name extracts nothing and goes to the catch below.
                        foreach (ZipEntry entry in zfile)
                        {
                            if (!IsRelativeEntryName(entry.FileName))
                                throw new System.IO.IOException("Invalid entry name " + entry.FileName);
                        }

                        zfile.ExtractAll(tempPath, true);

                        // The widget definition is looked for first, so an archive holding both
                        // definition files is installed only as a widget.
                        if (System.IO.File.Exists(tempPath + "\\widget_def.xml"))
                        {
                            // The label shows the total and then the position, e.g. the second of
                            // three archives reads "3/2", and the bar restarts at zero; Invoke is
                            // needed because the controls belong to the UI thread.
                            this.Invoke(new ProgressResetDelegate(ProgressReset), new object[] {files.Length.ToString() + "/" + fileCount.ToString()});

                            if (!WidgetInstaller.InstallWidget(tempPath + "\\widget_def.xml", providers, widgets, new EventHandler(ProcessHandler)))
                            {
                                MessageBox.Show(WidgetInstaller.LastError);
                            }
                        }
                        else if (System.IO.File.Exists(tempPath + "\\provider_def.xml"))
                        {
                            this.Invoke(new ProgressResetDelegate(ProgressReset), new object[] { files.Length.ToString() + "/" + fileCount.ToString() });

                            if (!WidgetInstaller.InstallProvider(tempPath + "\\provider_def.xml", providers, new EventHandler(ProcessHandler)))
                            {
                                MessageBox.Show(WidgetInstaller.LastError);
                            }
                        }
                        else
                        {
                            MessageBox.Show("Error: Could not find widget_def.xml on " + fName);
                        }

                    }
                    catch
                    {
                        // Any exception from reading, validating, extracting or installing ends in
                        // this one message for the archive.
                        MessageBox.Show("Error reading " + fName);
                    }

                    finally
                    {
                        if (zfile != null)
                        {
                            zfile.Dispose();
                            zfile = null;
                        }

                        // The archive is deleted whether or not it installed, so a failing archive
                        // is not processed again on the next start.
                        System.IO.File.Delete(fName);
                    }
                    // Runs after every archive, since the catch above swallows all exceptions.
                    System.IO.Directory.Delete(appPath + "\\install\\temp", true);
                }

            }


            try
            {
                // Finished runs on the UI thread through this Invoke and calls Abort on this
                // thread; the resulting ThreadAbortException is caught below, so the thread ends
                // without an unhandled exception.
                this.Invoke(new FinishedDelegate(Finished));

                // Sit here for ever until the parent thread kills us
                while (true)
                {
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        /// <summary>
        /// Slashes become backslashes first; then null names, names starting with a backslash,
        /// names with a colon, and any segment made only of dots and spaces that contains ".." are
        /// rejected. E.g. "img/logo.png" passes, "a/../b" fails on its ".." segment, "C:x" fails on
        /// the colon, and "a/./b" passes.
        /// </summary>
        private static bool IsRelativeEntryName(string entryName)
        {
            if (entryName == null) return false;
            string name = entryName.Replace('/', '\\');
            if (name.StartsWith("\\") || name.IndexOf(':') >= 0) return false;
            foreach (string part in name.Split('\\'))
            {
                if (part.TrimEnd(' ', '.').Length == 0 && part.IndexOf("..") >= 0) return false;
            }
            return true;
        }

        /// <summary>
        /// The progress controls are built here in code because InitializeComponent does not create
        /// them; IsBackground keeps the worker from holding the process open after the form closes.
        /// </summary>
        public void DoThreading()
        {
            this.ImportProgress = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.LblDone = new System.Windows.Forms.Label();
            this.ImportProgress.Location = new System.Drawing.Point(42, 112);
            this.ImportProgress.Maximum = 6;
            this.ImportProgress.Name = "ImportProgress";
            this.ImportProgress.Size = new System.Drawing.Size(164, 20);
            this.label1.Location = new System.Drawing.Point(42, 89);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(146, 20);
            this.label1.Text = "Importing New Widgets:";
            this.LblDone.Location = new System.Drawing.Point(182, 88);
            this.LblDone.Name = "LblDone";
            this.LblDone.Size = new System.Drawing.Size(55, 20);

            this.Controls.Add(this.LblDone);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ImportProgress);

            ThreadStart workerStart = new ThreadStart(DoImport);

            workerThread = new Thread(workerStart);
            workerThread.IsBackground = true;

            workerThread.Start();
        }

        /// <summary>
        /// Handed to WidgetInstaller as its progress callback; each call advances the bar by one on
        /// the UI thread, and because Invoke is synchronous the installer waits until the bar has
        /// been updated.
        /// </summary>
        public void ProcessHandler(Object sender, EventArgs e)
        {
            this.Invoke(new ProgressDelegate(Progress));
        }

        public void ProgressReset(string t)
        {
            LblDone.Text = t;
            ImportProgress.Value = 0;
            // DoEvents processes pending messages so the new text and empty bar are painted at
            // once.
            Application.DoEvents();
        }



        /// <summary>
        /// Reached through Invoke from DoImport; the progress controls are removed and disposed
        /// only if DoThreading created them.
        /// </summary>
        public void Finished()
        {

            workerThread.Abort();
            workerThread = null;

            if (ImportProgress != null)
            {
                Controls.Remove(ImportProgress);
                ImportProgress.Dispose();
                ImportProgress = null;

                Controls.Remove(LblDone);
                LblDone.Dispose();
                LblDone = null;

                Controls.Remove(label1);
                label1.Dispose();
                label1 = null;
            }

            // Same setup as the no-import path in OnLoad, so ControlInitialized is raised on
            // either path.
            FEWControl = new BelteNoControl();
            FEWControl.Dock = DockStyle.Fill;
            FEWControl.Initialized += new EventHandler(c_Initialized);
            this.Controls.Add(FEWControl);
        }


        public void Progress()
        {
            ImportProgress.Value += 1;
            Application.DoEvents();
        }
        #endregion

    }
}
