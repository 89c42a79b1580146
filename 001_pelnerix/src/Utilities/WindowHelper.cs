/*
 * Brings another process's main window to the front through User32 calls. A minimized window is
 * first restored with ShowWindow, and SetForegroundWindow is then asked to activate it. The return
 * values of both native calls are ignored.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace pelnerix.Utilities
{
    public static class WindowHelper
    {
        private const int SW_RESTORE = 9;

        [DllImport("User32.dll", SetLastError = false)]
        private static extern bool SetForegroundWindow(IntPtr handle);

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto)]
        private static extern bool ShowWindow(IntPtr handle, int nCmdShow);

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto)]
        private static extern bool IsIconic(IntPtr handle);

        public static void BringProcessToFront(Process process)
        {
            var wndHandle = process.MainWindowHandle;
            if (IsIconic(wndHandle))
            {
                // Restoring first puts the window back at its prior size and position before it is
                // activated.
                ShowWindow(wndHandle, SW_RESTORE);
            }
            SetForegroundWindow(wndHandle);
        }
    }
}
