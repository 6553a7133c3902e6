using System;
using System.Collections.Generic;
using System.Threading;
using PelneZa.Commands;

namespace PelneZaExample
{
    /// <summary>
    /// Lists the connected devices with GetDevicesCommand and, through AsyncDevice, connects to each,
    /// prints its name, MAC address and battery, then disconnects.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var devices = new List<AsyncDevice>();
            using (var getDevices = new GetDevicesCommand())
            {
                getDevices.OnAdd += (sender, device) => { lock (devices) devices.Add(device); };
                getDevices.Execute();
                // Arrivals come from the device manager's thread.
                Thread.Sleep(2000);
                lock (devices)
                {
                    foreach (var device in devices)
                    {
                        try
                        {
                            device.Connect().Wait();
                            Console.WriteLine("{0}  MAC {1}  battery {2}", device.GetName().Result, device.GetMac().Result,
                                device.GetBatteryLevel().Result);
                            device.Disconnect().Wait();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Device {0}: {1}", device, ex.GetBaseException().Message);
                        }
                    }
                }
            }
        }
    }
}
