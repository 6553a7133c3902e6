/*
 * Starts a firmware update through the native DFU call and passes its progress events on to a
 * managed DFUProgressCb. DFUPerformUpdate stores the caller's callback and its own DFUCallback
 * delegate in fields before the native call, and DFUCallback forwards each event to the stored
 * callback.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.ExceptionServices;

namespace PelneZa 
{
    public class DFUWrapper 
    {
        private const string dllFileName = "beats.dll";

        /// <summary>
        /// Both are fields, so the delegate handed to native code stays reachable for as long as
        /// this object is.
        /// </summary>
        dfu_progress_callback dfuCallback;
        DFUProgressCb dfuProgress;

        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int bc_device_dfu_perform_update(IntPtr device_handle, string firmware_file, dfu_progress_callback callback, IntPtr callback_context);

        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int bc_device_dfu_upload_firmware(IntPtr device_handle, [MarshalAs(UnmanagedType.LPStr)] string firmware_file);

        /// <summary>
        /// Replaces any earlier progress callback, passes a zero callback_context, and returns the
        /// native result unchanged.
        /// </summary>
        public int DFUPerformUpdate(IntPtr deviceHandle, string firmwareFile, DFUProgressCb progressCb)
        {
            dfuProgress = progressCb;
            dfuCallback = DFUCallback;
            return bc_device_dfu_perform_update(deviceHandle, firmwareFile, dfuCallback, IntPtr.Zero);
        }

        [HandleProcessCorruptedStateExceptions]
        public void DFUCallback(IntPtr device_handle, DFUEvent dfu_event, float percent_complete, IntPtr callback_context) {
            
            try {
                if (dfuProgress != null) {
                    dfuProgress(device_handle, dfu_event, percent_complete);
                }
            }
            catch (AccessViolationException aex) {
                Logging.ReportAccessViolationException(aex, "DFUCallback");
            }
            catch {
                
            }
        }

    }
}
