using System;
using System.Runtime.InteropServices;

namespace PelneZa
{
    /// <summary>
    /// The Cdecl convention must match the native library, or the stack becomes corrupt on return.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void dfu_progress_callback(IntPtr device_handle, DFUEvent dfu_event, float percent_complete, IntPtr callback_context);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void connection_callback(IntPtr context, IntPtr device_handle, int connection_event, IntPtr callback_context);

    /// <summary>
    /// The message is marshalled from a native string on each call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void logging_callback(string message);

    /// <summary>
    /// Events reported while a DFU update is in progress.
    /// </summary>
    public enum DFUEvent : Int32
    {
        /// <summary>
        /// Error occurred in the DFU completion phase.
        /// </summary>
        ErrorFinalizing = -3,
        /// <summary>
        /// Failed to update to the device.
        /// </summary>
        ErrorDownloading = -2,
        /// <summary>
        /// Failed to prepare the DFU update to the device. This may happen if the file is invalif or corrupt.
        /// Most likely the file belongs to some other device or is corrupted.
        /// </summary>
        ErrorPreparing = -1,
        /// <summary>
        /// The DFU process has started and the device is preparing. Optionally, this event may never be posted.
        /// </summary>
        Preparing = 1,
        /// <summary>
        /// Downloading the DFU data.
        /// </summary>
        Downloading = 2,
        /// <summary>
        /// Now completing by processing at the device and device reset. Successful completion will generate <see cref="Completed"/> event.
        /// </summary>
        Finalizing = 3,
        /// <summary>
        /// DFU successfully completed. Device has been reset. 
        /// </summary>
        Completed = 4,
    };

    /// <summary>
    /// Event for DFU progress
    /// </summary>
    /// <param name="deviceHandle">Handle to the device receiving the DFU image.</param>
    /// <param name="dfuEvent">Type of event.</param>
    /// <param name="percentComplete">0 - 100. valid only for the <see cref="DFUEvent.Downloading"/> state.</param>
    public delegate void DFUProgressCb(IntPtr deviceHandle, DFUEvent dfuEvent, float percentComplete);

    /// <summary>
    /// Device detection/removal callback.
    /// </summary>
    /// <param name="context">Object instance for PelneZa</param>
    /// <param name="detectedDevice">Device handle to the detected device.</param>
    /// <param name="connectionEvent">Provides detail informaton about the change.</param>
    public delegate void DeviceDetectionCb(IntPtr context, IntPtr detectedDevice, int connectionEvent);

    /// <summary>
    /// Callback interface for logging.
    /// </summary>
    /// <param name="message">Log message</param>
    public delegate void LoggingCallback(string message);
};
