/*
 * Starts the Today form: it reads the native window handle from the registry, hooks the form's
 * window procedure, and once the hosted control is initialized sets its button margin from the
 * system menu height unless a TodayHeight value is configured.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.WindowsCE.Forms;

using BelteNo;

namespace BelteNoToday
{
    static class Program
    {
        const int SM_CYMENU = 15;
        
        [DllImport("coredll.dll")]
        internal static extern int GetSystemMetrics(int nIndex);
        
        [MTAThread]
        static void Main()
        {
            BelteNoTodayForm view = new BelteNoTodayForm(FindNativeHandle());
            // Subscribed before Application.Run, because the control is created and initialized
            // while the form loads.
            view.ControlInitialized += new EventHandler(c_Initialized);
            view.hook = new WindowHook(view);
            Application.Run(view);
            view.Dispose();               
        }

        static void c_Initialized(object sender, EventArgs e)
        {
            int height;
            RegistryKey rk;

            // Get height of left soft key
            height = GetSystemMetrics(SM_CYMENU);
            

            rk = Registry.LocalMachine.OpenSubKey("Software\\BelteNo");
            object o = rk.GetValue("TodayHeight");
            rk.Close();

            // A missing or zero TodayHeight makes the margin follow the menu bar: a menu height of
            // 26 gives ButtonMargin 31. The cast expects the sender relayed by the form to be the
            // control.
            if (o == null || (int)o == 0)
            {
                BelteNoControl control = (BelteNoControl)sender;
                control.ButtonMargin = height + 5;
            }

        }

        static IntPtr FindNativeHandle()
        {
            RegistryKey rk;
            object o;
            
            rk = Registry.LocalMachine.OpenSubKey("Software\\BelteNo");
            o = rk.GetValue("NativeHandle");    
            rk.Close();

            return new IntPtr((int)o);
        }

    }

}
