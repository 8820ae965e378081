/*
 * Subclasses the form's native window: the constructor swaps in a managed window procedure with
 * SetWindowLong and keeps the previous one, and WndProc answers background-erase messages itself
 * while passing every other message to that previous procedure.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using BelteNo;

namespace BelteNoToday
{
    public class WindowHook
    {
        private static readonly int GWL_WNDPROC = -4;
        private static readonly int WM_DESTROY = 0x0002;
        private static readonly int WM_ERASEBKGND = 0x0014;

        public WindowHook(BelteNoTodayForm form)
        {
            this.form = form;
            // The delegate is kept in a field so it stays reachable while native code holds the
            // function pointer made from it; Program keeps the hook itself alive through the
            // form's hook field.
            this.newWindowProc = WndProc;
            this.realWindowProc = SetWindowLong(form.Handle, GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(this.newWindowProc));
        }
                
        #region Methods

        private void mon_Changed(object sender, RegistryChangedEventArgs e)
        {
        }

        private int WndProc(IntPtr hwnd, uint msg, uint wParam, uint lParam)
        {
            if (msg == WM_ERASEBKGND)
            {
                // Returning nonzero reports the background as already erased, so no erase is
                // drawn; together with the empty OnPaintBackground this avoids flicker.
                return 1;
            }

            return CallWindowProc(this.realWindowProc, hwnd, msg, wParam, lParam);
        }
        #endregion

        #region Variables

        private BelteNoTodayForm form;

        private delegate int WindowProcCallback(IntPtr hWnd, uint msg, uint wParam, uint lParam);
        private WindowProcCallback newWindowProc;

        private IntPtr realWindowProc = IntPtr.Zero;
        #endregion

        #region Imports

        [DllImport("coredll.dll")]
        static extern int CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hwnd, uint msg, uint wParam, uint lParam);
        [DllImport("coredll.dll")]
        static extern IntPtr SetWindowLong(IntPtr hwnd, int nIndex, IntPtr dwNewLong);

        #endregion

    }
}
