/*
 * Forwards startup messages, progress values and abort requests to callback delegates when they
 * are set, passing strings as BSTR pointers. Each call locks the instance, so these callbacks
 * never run at the same time.
 */
using System;
using System.Runtime.InteropServices;
using Calabash.Common;

namespace Calabash.App.Common
{
    [Inject(LifetimeType.Singleton)]
    public class StartupController : IStartupController
    {
        /// <summary>
        /// The delegate shapes fix how each callback gets its argument: a pointer for text, a plain
        /// int for progress.
        /// </summary>
        private delegate bool message_handler(IntPtr msg);

        private delegate bool process_handler(int msg);

        private delegate bool abort_handler(IntPtr error_msg, IntPtr title);

        readonly message_handler message;
        readonly process_handler process;
        readonly abort_handler abort;

        void IStartupController.Abort(string error_msg, string title)
        {
            lock (this)
            {
                if (abort != null)
                    abort(
                        Marshal.StringToBSTR(error_msg),
                        Marshal.StringToBSTR(title)
                    );
            }
        }

        void IStartupController.Message(string msg)
        {
            lock (this)
            {
                if (message != null)
                    message(Marshal.StringToBSTR(msg));
            }
        }

        void IStartupController.Process(int value)
        {
            lock (this)
            {
                if (process != null)
                    process(value);
            }
        }
    }
}
