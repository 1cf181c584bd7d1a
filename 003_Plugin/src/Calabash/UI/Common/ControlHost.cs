/*
 * Hosts a bare Win32 child window inside WPF through HwndHost. The static constructor registers a
 * window class once per process, and that class's window procedure simply defers to DefWindowProc.
 * Each instance builds a child of that class, sized from the constructor arguments and tagged with
 * a process-wide counter value as its id. Messages reaching WndProc go to at most one handler per
 * message number, registered through the AddHandler overloads. The handlers are dropped on
 * dispose.
 */
using Calabash.Util.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Interop;

namespace Calabash.UI.Common
{
    public class ControlHost : HwndHost
    {
        #region 内部定义

        private const uint WS_OVERLAPPEDWINDOW = 0x00CF0000;
        private const uint WS_VISIBLE = 0x10000000;
        //Class styles
        private const uint CS_USEDEFAULT = 0x80000000;
        private const uint CS_DBLCLKS = 0x0008;
        private const uint CS_VREDRAW = 0x0001;
        private const uint CS_HREDRAW = 0x0002;
        private const uint COLOR_WINDOW = 0x00000005;
        private const uint COLOR_BACKGROUND = 0x00000001;
        private const uint IDC_CROSS = 32515;
        private const uint WM_DESTROY = 0x0002;
        private const uint WM_PAINT = 0x000F;
        private const uint WM_LBUTTONUP = 0x0202;
        private const uint WM_LBUTTONDBLCLK = 0x0203;
        //Class styles
        private const uint CS_OWNDC = 0x00000020;
        private const uint CS_NOCLOSE = 0x00000200;
        //Windows Styles
        internal const uint WS_CHILD = 0x40000000;
        //list box styles
        internal const uint LBS_NOTIFY = 0x0001;
        internal const uint LISTBOX_ID = 0x0001;
        internal const uint WS_VSCROLL = 0x00200000;
        internal const uint WS_BORDER = 0x00800000;
        #endregion
        /// <summary>
        /// Kept in a static field so the delegate handed to native code as a function pointer stays
        /// reachable for as long as the class is registered.
        /// </summary>
        private static Win32Helper.Win32WndProcHandler default_win32_wnd_proc = DefultWin32WndProc;
        private static int DefultWin32WndProc(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam)
        {
            return Win32Helper.DefWindowProc(hWnd, Msg, wParam, lParam);
        }
        /// <summary>
        /// Seed for the per-instance ids. Interlocked.Increment returns the new value, so the first
        /// instance gets 2, the next 3, and so on, even when instances are created on different
        /// threads.
        /// </summary>
        static int host_id = 1;
        static ControlHost()
        {
            WNDCLASSEX wndClass;
            wndClass = new WNDCLASSEX();
            wndClass.cbSize = Marshal.SizeOf(typeof(WNDCLASSEX));
            // Redraw on horizontal or vertical resize, give each window its own device context,
            // and disable the close item of the window menu.
            wndClass.style = CS_VREDRAW | CS_HREDRAW | CS_OWNDC | CS_NOCLOSE;
            wndClass.hbrBackground = IntPtr.Zero;
            wndClass.cbClsExtra = 0;
            wndClass.cbWndExtra = 0;
            //获取引用此类对象的模块句柄
            wndClass.hInstance = Marshal.GetHINSTANCE(typeof(ControlHost).Module);
            wndClass.hIcon = IntPtr.Zero;
            wndClass.hCursor = Win32Helper.LoadCursor(IntPtr.Zero, (int)IDC_CROSS);
            wndClass.lpszMenuName = null;
            wndClass.lpszClassName = "WpfHwndHostClass";
            wndClass.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(default_win32_wnd_proc);
            wndClass.hIconSm = IntPtr.Zero;
            if (Win32Helper.RegisterClassEx(ref wndClass) == 0)
            {
                Win32Helper.GetLastError();
            }
        }

        Dictionary<int, InputMessageHandler> handlers = new Dictionary<int, InputMessageHandler>();

        public ControlHost(double height, double width)
        {
            HOST_ID = Interlocked.Increment(ref host_id);
            // Fractional sizes are truncated, for example 120.7 becomes 120 pixels.
            hostHeight = (int)height;
            hostWidth = (int)width;
        }

        readonly int HOST_ID;
        IntPtr hwndHost;
        int hostHeight, hostWidth;

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            handled = false;

            // Only message numbers with a registered handler reach user code. The handler may set
            // handled, but the method returns zero in every case.
            if (handlers.ContainsKey(msg))
            {
                handlers[msg].Invoke(hwnd, wParam, lParam, ref handled);
            }

            return IntPtr.Zero;
        }

        internal void AddHandler(MouseInputMessage msg, InputMessageHandler handler)
        {
            AddHandler((int)msg, handler);
        }

        internal void AddHandler(KeyboardInputMessage msg, InputMessageHandler handler)
        {
            AddHandler((int)msg, handler);
        }

        /// <summary>
        /// Registering the same message again replaces the earlier handler instead of chaining to
        /// it.
        /// </summary>
        internal void AddHandler(int msg, InputMessageHandler handler)
        {
            if (!handlers.ContainsKey(msg)) handlers.Add(msg, handler);
            else handlers[msg] = handler;
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            Win32Helper.DestroyWindow(hwnd.Handle);
        }

        protected override System.Runtime.InteropServices.HandleRef BuildWindowCore(System.Runtime.InteropServices.HandleRef hwndParent)
        {
            hwndHost = IntPtr.Zero;

            // Creates a visible child of the WPF-provided parent at its top-left corner, using the
            // class registered above. HOST_ID is passed in the parameter that, for child windows,
            // carries the control id.
            hwndHost = Win32Helper.CreateWindowEx(0, "WpfHwndHostClass", "", WS_CHILD | WS_VISIBLE, 0, 0, hostWidth, hostHeight, hwndParent.Handle, (IntPtr)HOST_ID, IntPtr.Zero, 0);
            return new HandleRef(this, hwndHost);
        }

        protected override void Dispose(bool disposing)
        {
            // Handlers are removed before the base class tears down the window.
            handlers.Clear();

            base.Dispose(disposing);
        }
    }
}
