using System;
using System.Runtime.InteropServices;

namespace CalvoMex
{
    /// <summary>
    /// Hooks the window messages of Revit's UI thread and hands every window shown under the given
    /// main window to the callback.
    /// </summary>
    internal class WindowInterceptor
    {
        private IntPtr hook_id = IntPtr.Zero;
        // Held in a field so the delegate is not collected while the hook is set.
        private readonly Win32.Functions.HookProc hook_proc;
        private readonly IntPtr owner;
        private readonly Action<IntPtr> callback;

        internal WindowInterceptor(IntPtr window, Action<IntPtr> callback)
        {
            owner = window;
            this.callback = callback;
            hook_proc = CallWndProcRet;
#pragma warning disable 618 // the hook needs the native id of this thread
            hook_id = Win32.Functions.SetWindowsHookEx(Win32.HookType.WH_CALLWNDPROCRET, hook_proc, IntPtr.Zero, (uint)AppDomain.GetCurrentThreadId());
#pragma warning restore 618
        }

        internal void Stop()
        {
            if (hook_id == IntPtr.Zero) { return; }
            Win32.Functions.UnhookWindowsHookEx(hook_id);
            hook_id = IntPtr.Zero;
        }

        private IntPtr CallWndProcRet(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                Win32.CWPRETSTRUCT msg = (Win32.CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.CWPRETSTRUCT));
                if (msg.message == Win32.Constants.WM_SHOWWINDOW && Win32.Functions.GetWindow(msg.hwnd, Win32.Constants.GW_OWNER) == owner)
                {
                    callback(msg.hwnd);
                }
            }
            return Win32.Functions.CallNextHookEx(hook_id, code, wParam, lParam);
        }
    }
}
