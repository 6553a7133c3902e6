/*
 * Tracks devices reported by a native device manager. Execute registers a detection callback. For
 * connection event 0 the callback builds an AsyncDevice from the handle's description, stores it
 * and raises OnAdd; any other event finds the stored device by handle, removes it and raises
 * OnRemove. Close terminates the manager and zeroes the context, and both Dispose and the
 * finalizer go through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelneZa.Commands
{
    public class GetDevicesCommand : IDisposable
    {
        public event EventHandler<AsyncDevice> OnAdd;
        
        public event EventHandler<AsyncDevice> OnRemove;
        
        private void PelneZa_DeviceDetection(IntPtr context, IntPtr deviceHandle, int connectionEvent)
        {
            if (connectionEvent == 0)
            {
                var deviceData = new BCDeviceData();
                PelneZa.GetDeviceDescription(deviceHandle, ref deviceData);
                var device = new AsyncDevice(new PelneZa(deviceHandle, context, Convert.ToString(deviceData.VendorId), Convert.ToString(deviceData.ProductId), null));
                devices.Add(device);
                OnAdd?.Invoke(this, device);
            }
            else
            {
                // Unknown handles are ignored, so a removal with no earlier add raises nothing.
                var device = devices.FirstOrDefault(x => x.Handle == deviceHandle);
                if (device != null)
                {
                    devices.Remove(device);
                    OnRemove?.Invoke(this, device);
                }
            }
        }

        public GetDevicesCommand()
        {

        }

        public void Execute()
        {
            // The returned context is kept for Close, which terminates it only while it is
            // non-zero.
            contextPtr = PelneZa.InitDeviceManager(VendorId, new DeviceDetectionCb(PelneZa_DeviceDetection));
        }

        public void Close()
        {
            if (contextPtr != IntPtr.Zero)
            {
                PelneZa.bc_device_mgr_terminate(contextPtr);
                contextPtr = IntPtr.Zero;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Close();
            GC.SuppressFinalize(this);
        }

        ~GetDevicesCommand()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private const UInt32 VendorId = 0x290B;

        /// <summary>
        /// 12 is only the starting capacity; the list grows past it.
        /// </summary>
        IList<AsyncDevice> devices = new List<AsyncDevice>(12);

        IntPtr contextPtr = IntPtr.Zero;

    }
}
