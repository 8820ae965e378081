/*
 * Shows a waiting form while one widget is removed. On Load it starts a background thread that
 * calls ActionPrep.PrepareAction with BeginUninstall as the callback, then closes the form through
 * Invoke. Work stays off the UI thread, and every control change is marshalled back with Invoke.
 */
using System;
using System.Windows.Forms;
using System.Threading;


namespace BelteNo
{
    /// <summary>
    /// PrepareAction ignores the returned bool.
    /// </summary>
    public delegate bool DoActionEventHandler();

    public class Uninstall : Form
    {
        private System.ComponentModel.IContainer components = null;
        private MainMenu mainMenu1;
        private Label label1;
        private Thread thr;
        /// <summary>
        /// Widget id passed to WidgetInstaller.UninstallWidget.
        /// </summary>
        private string wid;
        /// <summary>
        /// Whether PrepareAction relaunches the main executable afterwards.
        /// </summary>
        private bool open;

        public Uninstall(string wid, bool open)
        {
            this.wid = wid;
            this.open = open;
            InitializeComponent();
            Load += new EventHandler(Uninstall_Load);
        }

        void Uninstall_Load(object sender, EventArgs e)
        {
            thr = new Thread(new ThreadStart(DoUninstall));
            // A background thread does not keep the process alive after the form closes.
            thr.IsBackground = true;
            thr.Start();
            Cursor.Current = Cursors.WaitCursor;
            Cursor.Show();
        }

        public void DoUninstall()
        {

            ActionPrep.PrepareAction(open, new DoActionEventHandler(BeginUninstall));

            // Closing the form ends Application.Run in Main.
            Invoke(new System.EventHandler(this.closeForm));
        }

        public bool BeginUninstall()
        {

            // The label belongs to the UI thread, so its text is changed through Invoke.
            Invoke(new EventHandler(BeginUninstallText));

            try
            {
                // An uninstall failure still returns true. Only an exception returns false.
                if (!WidgetInstaller.UninstallWidget(wid))
                    MessageBox.Show(WidgetInstaller.LastError);
                else
                    MessageBox.Show("Widget Uninstalled");

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }

        }
        public void  BeginUninstallText(object s, EventArgs e)
        {
            label1.Text = "Please Wait while Widget is being Uninstalled...";
        }

        public void closeForm(object s, EventArgs e)
        {
            Cursor.Current = Cursors.Default;
            Cursor.Hide();
            Close();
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
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(23, 73);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(198, 32);
            this.label1.Text = "Unloading BelteNo Application...";
            // 
            // Uninstall
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.label1);
            this.Menu = this.mainMenu1;
            this.Name = "Uninstall";
            this.Text = "BelteNo Uninstall";
            this.ResumeLayout(false);
        }

    }

}
