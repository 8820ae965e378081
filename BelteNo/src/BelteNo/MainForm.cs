/*
 * Starts the stand-alone program. Main runs a 240 by 294 window whose whole client area is one
 * BelteNoControl, and the window disposes that control together with itself.
 */
using System;
using System.Windows.Forms;

namespace BelteNo
{
    /// <summary>
    /// The stand-alone program's window, filled by the home screen control.
    /// </summary>
    public class MainForm : Form, IFormMarker
    {
        public BelteNoControl FEWControl;

        public MainForm()
        {
            this.ClientSize = new System.Drawing.Size(240, 294);
            this.Text = "BelteNo";
            FEWControl = new BelteNoControl();
            FEWControl.Dock = DockStyle.Fill;
            this.Controls.Add(FEWControl);
        }

        protected override void Dispose(bool disposing)
        {
            // The field is nulled after disposal, so a second Dispose call skips the control and
            // goes straight to the base class.
            if (FEWControl != null)
            {
                FEWControl.Dispose();
                FEWControl = null;
            }
            base.Dispose(disposing);
        }
    }

    static class Program
    {
        [MTAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
