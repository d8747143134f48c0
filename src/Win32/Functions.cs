/*
 * Declares the few user32 functions and message constants the add-in needs to watch and drive
 * other windows. SetWindowsHookEx, CallNextHookEx and UnhookWindowsHookEx set and clear a message
 * hook whose callback has the HookProc shape. GetWindow with GW_OWNER tells whose window a new one
 * belongs to.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32
{
    static class Constants
    {
        internal const uint WM_CLOSE = 0x0010;
        internal const uint WM_SHOWWINDOW = 0x0018;
        /// <summary>
        /// Passed as GetWindow's command, this makes it return the window's owner, or zero when the
        /// window has none.
        /// </summary>
        internal const uint GW_OWNER = 4;
    }

    /// <summary>
    /// user32 imports.
    /// </summary>
    static class Functions
    {
        internal delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        /// <summary>
        /// With hMod zero and a thread id, the hook covers only that thread. The delegate passed in
        /// must stay referenced for as long as the hook is set.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr SetWindowsHookEx(HookType idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

        /// <summary>
        /// Every hook callback must return this call's result so that later hooks on the chain
        /// still see the message.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    }
}
