/*
 * Starts the server executable under mono as a separate process and runs the client code in a
 * second AppDomain, whose config file points ServiceURL at that server. Each test passes a static
 * method to Run, which executes it inside that domain. The method stores its outputs as one
 * space-joined string under the key result, and Run reads that string back. The constructor waits
 * for the server's first line of output before any test talks to it, and Dispose kills the
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace TelriZo.Tests
{
    public class WebServiceTests : IDisposable
    {
        readonly Process server;
        readonly AppDomain client;

        // The stand-in service on a free port with its own catalogue. The client reads the service URL
        // from the application config, so it runs in a domain whose config names the stand-in.
        public WebServiceTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string catalogue = Path.GetTempFileName(), config = Path.GetTempFileName();
            string dir = Path.GetDirectoryName(new Uri(typeof(WebServiceTests).Assembly.CodeBase).LocalPath);
            // The catalogue holds one pipe-separated entry for product 0x2000 with firmware ID
            // 4300 and version 3.2.0, the values the registration test expects back.
            File.WriteAllText(catalogue, "0x2000 | Pill | michigan | 4300 | 3.2.0 | dfu2\n");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"ServiceURL\" value=\"http://127.0.0.1:" + port + "/\" /></appSettings></configuration>");
            // The executable is found relative to the test assembly's directory, which is set as
            // the working directory.
            server = Process.Start(new ProcessStartInfo("mono", "ZentatroServer.exe --port " + port + " --catalogue " + catalogue)
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir });
            // Blocks until the server prints its first line, so requests are not sent before it is
            // ready.
            server.StandardOutput.ReadLine();
            client = AppDomain.CreateDomain("client", null, new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = config });
        }

        // The client domain is not unloaded: Mono's domain unload can crash the test host.
        public void Dispose() => server.Kill();

        /// <summary>
        /// DoCallBack runs the delegate in the client domain, and the result comes back through
        /// that domain's data slot because static state there is separate from this domain's.
        /// </summary>
        string Run(CrossAppDomainDelegate job)
        {
            client.DoCallBack(job);
            return (string)client.GetData("result");
        }

        /// <summary>
        /// Runs inside the client domain, so CurrentDomain here is that domain; the values are
        /// joined with single spaces.
        /// </summary>
        static void Result(params object[] values) => AppDomain.CurrentDomain.SetData("result", string.Join(" ", values));

        static Device Pill(string serial) =>
            new Device { deviceSerial = serial, productId = "8192", currentFirmwareId = "100", firmwareVersion = "1.0.0" };

        static void RegisterAndCheck()
        {
            Device device = Pill("ABCDEF123456");
            var check = new ZentatroDeviceFirmwareCheck(new ZentatroHttpPostImpl(), device);
            // Registering twice gives REGISTERED and then ALREADY_REGISTERED; product 4660 has no
            // catalogue entry, so its name comes back empty, with length 0.
            Result(new RegisterDevice().RegisterZentatroDevice(device), new RegisterDevice().RegisterZentatroDevice(device),
                   check.FirmwareAvailable(), check.GetFirmware().ID, check.GetFirmware().VersionString(),
                   new QueryDeviceName(new ZentatroHttpPostImpl(), "8192").GetDeviceName(),
                   new QueryDeviceName(new ZentatroHttpPostImpl(), "4660").GetDeviceName().Length);
        }

        [Fact]
        public void RegistersDeviceAndGetsItsLatestFirmware()
        {
            Assert.Equal("REGISTERED ALREADY_REGISTERED True 4300 3.2.0 Pill 0", Run(RegisterAndCheck));
        }

        // The token hashes the serial without its NUL padding, as the request carries it, on every call.
        static void RegisterPadded()
        {
            // Two NULs on this serial and one on the other still give equal tokens, and the check
            // finds firmware for the one-NUL serial.
            Device padded = Pill("ABCDEF123456\0\0");
            Result(new RegisterDevice().RegisterZentatroDevice(padded), padded.GetToken() == Pill("ABCDEF123456\0").GetToken(),
                   new ZentatroDeviceFirmwareCheck(new ZentatroHttpPostImpl(), Pill("ABCDEF123456\0")).FirmwareAvailable());
        }

        [Fact]
        public void RegistersDeviceWhoseSerialHasNulPadding()
        {
            Assert.Equal("REGISTERED True True", Run(RegisterPadded));
        }
    }
}
