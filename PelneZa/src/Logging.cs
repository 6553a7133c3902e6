/*
 * Holds the process-wide logging delegate, and formats access violation reports through it.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PelneZa {
    public class Logging {
        private const string dllFileName = "beats.dll";

      
        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int bc_set_logging_func(logging_callback callback);

        /// <summary>
        /// Set by SetLoggingCallback, or by InitDeviceManager to DefaultLoggingCallback when still
        /// null; the static field also keeps the delegate given to native code reachable.
        /// </summary>
        public static logging_callback LoggingCallback;

        /// <summary>
        /// Discards every message.
        /// </summary>
        public static void DefaultLoggingCallback(string message) {
        }

        /// <summary>
        /// Joins the message chain: outer "A" with inner "B" in method "X" logs "ACCESS VIOLATION
        /// EXCEPTION in X: A: B". LoggingCallback must already be set.
        /// </summary>
        public static void ReportAccessViolationException(Exception ex, string method) {
            var excStr = "ACCESS VIOLATION EXCEPTION in " + method;
            while (ex != null) {
                excStr += ": " + ex.Message;
                ex = ex.InnerException;
            }
            LoggingCallback(excStr);
        }
    }
} 
