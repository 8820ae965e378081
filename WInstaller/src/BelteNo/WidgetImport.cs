/*
 * Installs every zip package found in the install folder beside the executable. On Load a
 * background thread calls ActionPrep.PrepareAction with BeginImport as the callback, then closes
 * the form. BeginImport loads the provider and widget tables and unpacks each zip into a temp
 * folder after checking its entry paths. It installs the package as a widget if widget_def.xml is
 * present, otherwise as a provider if provider_def.xml is present. The installer reports progress
 * through ProcessHandler, and each zip is deleted after its attempt whatever the result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using System.IO;
using System.Threading;
using Ionic.Utils.Zip;
using Ionic;
using System.Reflection;

namespace BelteNo
{
    public class WidgetImport : Form
    {

        /// <summary>
        /// Directory of the running module, set in the constructor.
        /// </summary>
        public string AppPath = "";
        /// <summary>
        /// Temp extraction folder, reused and recreated for every package.
        /// </summary>
        public string ContentsPath = "";
        /// <summary>
        /// Main sets this before Application.Run; PrepareAction uses it to decide whether to
        /// relaunch the app.
        /// </summary>
        public bool OpenApp = false;
        private Thread workerThread = null;

        private System.ComponentModel.IContainer components = null;
        private MainMenu mainMenu1;
        private ProgressBar ImportProgress;
        private Label label1;
        private Label LblDone;
        private Label LblUnloading;

        private delegate void HideLoadingDelegate();
        private delegate void ProgressDelegate();
        private delegate void ProgressResetDelegate(string t);


        public WidgetImport()
        {
            AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            InitializeComponent();
        }

        private void WidgetImport_Load(object sender, EventArgs e)
        {
            ThreadStart ts = new ThreadStart(DoImport);
            workerThread = new Thread(ts);
            workerThread.IsBackground = true;
            workerThread.Start();
        }

        void DoImport()
        {
            ActionPrep.PrepareAction(OpenApp, new DoActionEventHandler(BeginImport));

            this.Invoke(new System.EventHandler(this.closeForm));
        }

        public void closeForm(object s, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Returns false before touching any zip if either table cannot be loaded.
        /// </summary>
        private bool BeginImport()
        {
            // Hides the unloading label once the app is closed and the import itself begins.
            this.Invoke(new HideLoadingDelegate(HideLoading));
            Dictionary<string, PInfo> provs = WidgetInstaller.GetProviders();
            if(provs == null)
            {
                return false;
            }
            Dictionary<string, WInfo> wids = WidgetInstaller.GetWidgets();
            if(wids == null)
            {
                return false;
            }


            if (!Directory.Exists(AppPath + "\\install"))
                Directory.CreateDirectory(AppPath + "\\install");

            if (!Directory.Exists(AppPath + "\\installed"))
                Directory.CreateDirectory(AppPath + "\\installed");

			// GetFiles returns an empty array when there are no zips, so the loop is skipped.
			string[] files = Directory.GetFiles(AppPath + "\\install", "*.zip");
            
			if (files != null && files.Length > 0)
			{
             
                int i = 0;
				foreach (string s in files)
				{
                    ZipFile zip = null;
                    
					// One-based counter shown as total then current. For three files, the second
					// one shows "3/2".
					i++;
                    ContentsPath = AppPath + "\\install\\temp";
                    // Removes anything left in the temp folder so files from an earlier package
                    // cannot mix in.
                    if (Directory.Exists(ContentsPath))
						Directory.Delete(ContentsPath,true);

					Directory.CreateDirectory(AppPath + "\\install\\temp");
                    try
                    {
                        zip = ZipFile.Read(s);
                        // Every entry is checked before anything is extracted. One bad path
                        // throws, the catch below reports the file, and nothing from that zip is
                        // written.
                        foreach (ZipEntry entry in zip)
                        {
                            if (!IsEntryPathInside(entry.FileName))
                                throw new IOException("Invalid entry path: " + entry.FileName);
                        }
                        zip.ExtractAll(ContentsPath, true);
                        

					    // widget_def.xml takes precedence when both definition files are present.
					    if (File.Exists(ContentsPath + "\\widget_def.xml"))
					    {
						    this.Invoke(new ProgressResetDelegate(ProgressReset), new object[] { files.Length.ToString() + "/" + i.ToString() });
                            if (!WidgetInstaller.InstallWidget(ContentsPath + "\\widget_def.xml", provs, wids,new EventHandler(ProcessHandler)))
						    
							   MessageBox.Show(WidgetInstaller.LastError);
					    }
                        else if (File.Exists(ContentsPath + "\\provider_def.xml"))
                        {
                            this.Invoke(new ProgressResetDelegate(ProgressReset), new object[] { files.Length.ToString() + "/" + i.ToString() });
                            if (!WidgetInstaller.InstallProvider(ContentsPath + "\\provider_def.xml", provs, new EventHandler(ProcessHandler)))
                                MessageBox.Show(WidgetInstaller.LastError);
                        }
                        else
					    {
						    MessageBox.Show("Error: Could not find widget_def.xml on " + s);
					    }
					    
                    }
					catch
					{
						MessageBox.Show("Error reading " + s);
					}
					finally
					{
                        if (zip != null)
                            zip.Dispose();
						zip = null;
						// Runs in finally, so the package is removed even when its install failed.
						File.Delete(s);
					}

					Directory.Delete(AppPath + "\\install\\temp", true);
				}

			}
            return true;

        }

        /// <summary>
        /// Rejects names containing a colon, names starting with a slash or backslash, and any
        /// segment that is ".." after trimming. For example, "a/../b" is false and "a/b..c" is
        /// true. An empty name is allowed.
        /// </summary>
        private static bool IsEntryPathInside(string name)
        {
            if (name == null || name.Length == 0)
                return true;
            if (name.IndexOf(':') >= 0 || name.StartsWith("/") || name.StartsWith("\\"))
                return false;
            foreach (string part in name.Split('/', '\\'))
            {
                if (part.Trim() == "..")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Called by the installer from the worker thread, so the bar update is marshalled to the
        /// UI thread.
        /// </summary>
        public void ProcessHandler(object sender, EventArgs e)
        {
            this.Invoke(new ProgressDelegate(Progress));
        }

        /// <summary>
        /// Writes the counter text and restarts the bar at 0 for the next package.
        /// </summary>
        public void ProgressReset(string t)
		{
            LblDone.Text = t;
            ImportProgress.Value = 0;
            Application.DoEvents();
		}

        public void HideLoading()
        {
            LblUnloading.Visible = false;
        }

		public void Progress()
		{
            // Advances one step on a bar whose Maximum is set to 6 in InitializeComponent.
            ImportProgress.Value += 1;
            Application.DoEvents();
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.ImportProgress = new ProgressBar();
            this.label1 = new Label();
            this.LblDone = new Label();
            this.LblUnloading = new Label();
            this.SuspendLayout();
            // 
            // ImportProgress
            // 
            this.ImportProgress.Location = new System.Drawing.Point(42, 112);
            this.ImportProgress.Maximum = 6;
            this.ImportProgress.Name = "ImportProgress";
            this.ImportProgress.Size = new System.Drawing.Size(164, 20);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(42, 89);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(146, 20);
            this.label1.Text = "Importing New Widgets:";
            // 
            // LblDone
            // 
            this.LblDone.Location = new System.Drawing.Point(182, 88);
            this.LblDone.Name = "LblDone";
            this.LblDone.Size = new System.Drawing.Size(55, 20);
            // 
            // LblUnloading
            // 
            this.LblUnloading.Location = new System.Drawing.Point(24, 88);
            this.LblUnloading.Name = "LblUnloading";
            this.LblUnloading.Size = new System.Drawing.Size(198, 44);
            this.LblUnloading.Text = "Unloading BelteNo Application...";
            // 
            // WidgetImport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.ControlBox = false;
            this.Controls.Add(this.LblUnloading);
            this.Controls.Add(this.LblDone);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ImportProgress);
            this.Menu = this.mainMenu1;
            this.Name = "WidgetImport";
            this.Text = "Widget Importer";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.WidgetImport_Load);
            this.ResumeLayout(false);
        }
    }
}
