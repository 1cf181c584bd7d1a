/*
 * Declarations for calling user32, kernel32 and shell32 from managed code, with the struct and
 * enums those calls take. A caller fills a WNDCLASSEX whose window procedure points to a
 * Win32WndProcHandler, registers it with RegisterClassEx, then creates windows of that class with
 * CreateWindowEx. The enum values match the Win32 SW_* and WM_* constants they are named after.
 */
using System;
using System.Runtime.InteropServices;

namespace Calabash.Util.Win32
{
    public static class Win32Helper
    {
        /// <summary>
        /// Signature of a window procedure. An instance passed to native code as lpfnWndProc, for
        /// example through Marshal.GetFunctionPointerForDelegate, must stay referenced for as long
        /// as the class can call it, or the garbage collector may free it.
        /// </summary>
        public delegate int Win32WndProcHandler(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern int DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        /// <summary>
        /// Returns a class atom, and zero on failure. Because SetLastError is true,
        /// Marshal.GetLastWin32Error gives the failure code.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
            int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, int lpParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// In Win32, a result greater than 32 means success; smaller values are error codes.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters,
            string lpDirectory, ShowCommands nShowCmd);
    }

    public enum ShowCommands
    {
        SW_HIDE = 0,
        SW_SHOWNORMAL = 1,
        SW_SHOWMINIMIZED = 2,
        SW_SHOWMAXIMIZED = 3,
        SW_SHOW = 5,
        SW_RESTORE = 9
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        /// <summary>
        /// Win32 requires this to hold the size of the struct, for example
        /// Marshal.SizeOf&lt;WNDCLASSEX&gt;(), before RegisterClassEx is called.
        /// </summary>
        public int cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    public enum MouseInputMessage
    {
        WM_MOUSEMOVE = 0x0200,
        WM_LBUTTONDOWN = 0x0201,
        WM_LBUTTONUP = 0x0202,
        WM_LBUTTONDBLCLK = 0x0203,
        WM_RBUTTONDOWN = 0x0204,
        WM_RBUTTONUP = 0x0205,
        WM_MOUSEWHEEL = 0x020A
    }

    public enum KeyboardInputMessage
    {
        WM_KEYDOWN = 0x0100,
        WM_KEYUP = 0x0101,
        WM_CHAR = 0x0102
    }
}
