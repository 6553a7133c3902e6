using System.Collections.Generic;

namespace TelriZo
{
    /// <summary>
    /// Starts and stops the battery timers of the cached devices; each device's own timer raises
    /// its OnBatteryTimerTick.
    /// </summary>
    public class BatteryTimer
    {
        private List<Device> devices = new List<Device>();

        public bool IsWorking { get; private set; }

        public void SetNewDevices(ref List<Device> devs)
        {
            devices = new List<Device>(devs);
        }

        public void Start()
        {
            foreach (Device dev in devices)
            {
                dev.BatteryTimer.Start();
            }
            IsWorking = true;
        }

        public void Stop()
        {
            foreach (Device dev in devices)
            {
                dev.BatteryTimer.Stop();
            }
            IsWorking = false;
        }
    }
}
