/*
 * Runs an install or uninstall callback only after the application's executables have stopped,
 * then restores the Today item and can relaunch the app. PrepareAction reads the Today item's
 * registry key. If Enabled is nonzero, it blanks the DLL value and sends WM_WININICHANGE to the
 * desktop window. It then polls a toolhelp process snapshot through isExeRunning once a second
 * until neither name is found, and gives up after two minutes. After the callback it writes the
 * DLL value back, sends the message again if it was sent before, and optionally starts the main
 * executable.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms; 
using Microsoft.Win32;
using System.Threading;
using Message = Microsoft.WindowsCE.Forms.Message;

namespace BelteNo
{
    public class ActionPrep
    {
        /// <summary>
        /// Message id sent to the desktop window before and after the action when the Today item
        /// was enabled.
        /// </summary>
        private const int WM_WININICHANGE = 0x001A;



        [DllImport("coredll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("coredll", EntryPoint = "GetDesktopWindow")]
        public static extern IntPtr GetDesktopWindow();


        [DllImport("toolhelp.dll", EntryPoint = "CreateToolhelp32Snapshot")]
        public static extern int CreateToolhelp32Snapshot(uint flags,
            uint processid);

        [DllImport("toolhelp.dll", EntryPoint = "CloseToolhelp32Snapshot")]
        public static extern int CloseToolhelp32Snapshot(int handle);

        [DllImport("toolhelp.dll", EntryPoint = "Process32First")]
        public static extern bool Process32First(int handle, ref ProcessEntry32 pe);

        [DllImport("toolhelp.dll", EntryPoint = "Process32Next")]
        public static extern bool Process32Next(int handle, ref ProcessEntry32 pe);

        /// <summary>
        /// Mirrors the toolhelp process entry layout. dwSize must hold the marshalled size before
        /// Process32First is called.
        /// </summary>
        public struct ProcessEntry32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public Int32 pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// Inline buffer of 260 characters for the executable name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
            public uint th32MemoryBase;
            public uint th32AccessKey;
        }

        /// <summary>
        /// The callback runs on the calling thread, and its bool result is ignored. If open is
        /// true, the main executable is started at the end.
        /// </summary>
        public static void PrepareAction(bool open, DoActionEventHandler DoAction)
        {
            bool restart = false;
            //calisiyosa stop et
            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Today\\Items\\BelteNo", true);
            if (key != null)
            {

                // A missing Enabled value reads as 0, so restart stays false and no message is
                // sent.
                restart = (int)key.GetValue("Enabled", 0) != 0;
                if (restart)
                {
                    key.SetValue("DLL", "");
                }
                key.Close();
            }

            if (restart)
            {
                Message m = new Message();
                m.HWnd = GetDesktopWindow();
                m.Msg = WM_WININICHANGE;
                m.WParam = new System.IntPtr(242);
                m.LParam = IntPtr.Zero;
                MessageWindow.SendMessage(ref m);
            }

            string[] names = { "BelteNo.exe", "BelteNoToday.exe"};
            int start = Environment.TickCount;
            bool exe = false;
            // Checks at least once and sleeps one second after every check, including the last
            // one. The int subtraction stays correct even if TickCount wraps between start and
            // now.
            do
            {
                exe = isExeRunning(names);
                if (Environment.TickCount - start > 120000)
                {
                    // On timeout the process exits without running the callback or restoring the
                    // DLL value.
                    MessageBox.Show("Could not close BelteNo.exe.");
                    Application.Exit();
                    return;
                }

                Thread.Sleep(1000);

            }
            while (exe);


            DoAction.Invoke();
            

            // Reopened because the first handle was closed. The DLL value is written back whether
            // or not restart was set, but only if the key exists.
            key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Today\\Items\\BelteNo", true);
            if (key != null)
            {
                key.SetValue("DLL", "BelteNoTodayItem.dll");
                key.Close();
            }

            if (restart)
            {
                Message m = new Message();
                m.HWnd = GetDesktopWindow();
                m.Msg = WM_WININICHANGE;
                m.WParam = new System.IntPtr(242);
                m.LParam = IntPtr.Zero;
                MessageWindow.SendMessage(ref m);
            }

            if (open)
            {
                ProcessStarter.CreateProcess(BelteNo.Config.ConfigProvider.AppPath + "\\BelteNo.exe", "", null,false);
            }

        }

        /// <summary>
        /// Returns true at the first snapshot entry whose szExeFile exactly equals one of ExeNames.
        /// The comparison is case-sensitive. A failed snapshot (-1) counts as nothing running.
        /// </summary>
        public static bool isExeRunning(string[] ExeNames)
        {
            ProcessEntry32 pe = new ProcessEntry32();
            // Required by Process32First; without it the call fails and the loop sees no
            // processes.
            pe.dwSize = (uint)Marshal.SizeOf(pe);

            int handle = CreateToolhelp32Snapshot(0x40000002, 0);
            if (handle != -1)
            {
                bool ret = Process32First(handle, ref pe);
                while (ret)
                {

                    for (int j = 0; j < ExeNames.Length; j++)
                    {
                        if (ExeNames[j] == pe.szExeFile)
                        {
                            // The snapshot handle is closed before the early return as well as
                            // after a full walk.
                            CloseToolhelp32Snapshot(handle);
                            return true;
                        }
                    }


                    ret = Process32Next(handle, ref pe);


                }
                CloseToolhelp32Snapshot(handle);
            }

            return false;
        }
    }
}
