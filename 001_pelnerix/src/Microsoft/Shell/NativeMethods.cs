/*
 * Wraps the shell32 CommandLineToArgvW call so that a single command-line string is split into
 * arguments by the shell's own parsing rules. The result is copied into managed strings and the
 * native block is freed afterwards.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            var ptrToStringArray = IntPtr.Zero;
            try
            {
                var numArgs = 0;
                ptrToStringArray = _CommandLineToArgvW(cmdLine, out numArgs);
                if (ptrToStringArray == IntPtr.Zero)
                    throw new Win32Exception();
                var args = new string[numArgs];
                for (var index = 0; index < numArgs; ++index)
                {
                    // The native result is an array of numArgs pointers to UTF-16 strings. Each
                    // pointer is read at index times the pointer size; in a 64-bit process that is
                    // 8 bytes, so index 2 is at offset 16.
                    var ptr = Marshal.ReadIntPtr(ptrToStringArray, index * Marshal.SizeOf(typeof(IntPtr)));
                    args[index] = Marshal.PtrToStringUni(ptr);
                }
                return args;
            }
            finally
            {
                // Frees the block with LocalFree even when copying throws.
                _LocalFree(ptrToStringArray);
            }
        }
        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);
    }
}
