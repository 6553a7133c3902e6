using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HybridDSP.Net.HTTP;
using Newtonsoft.Json.Linq;
using TelriZo.Upnp;
using Xunit;

namespace TelriZo.Tests
{
    public class StartTests
    {
        // The local server as TrayServer.MakeHttpConnection sets it up, with no device connected, on a free port.
        static HTTPServer Serve(out RequestHandlerFactory factory, out int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var devices = new DeviceAvailabilityManager("290B", null, null, null);
            factory = new RequestHandlerFactory(devices, null, false, new DFUManager(devices), null);
            var server = new HTTPServer(factory, port);
            server.Start();
            return server;
        }

        static string Body(int port, string method, string path, string headers = "")
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers + "\r\n");
                stream.Write(request, 0, request.Length);
                string reply = new StreamReader(stream).ReadToEnd();
                return reply.Substring(reply.IndexOf("\r\n\r\n") + 4);
            }
        }

        [Fact]
        public void DevicesAnswersEmptyListWithAppStateAndCountsRequests()
        {
            var server = Serve(out var factory, out int port);
            int requests = 0;
            factory.OnReceivedHTTPRequest += () => requests++;
            try
            {
                JObject devices = JObject.Parse(Body(port, "GET", "/devices"));
                Assert.Empty((JArray)devices["devices"]);
                Assert.Equal(1, (int)devices["upToDate"]);
                Assert.True(devices.ContainsKey("server"));
                Assert.Equal(AppInfo.Version, (string)devices["appVersion"]);
                factory.ChangeUpdateAppStatus(true);
                Assert.Equal(0, (int)JObject.Parse(Body(port, "GET", "/devices"))["upToDate"]);
                Assert.Equal(2, requests);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void OptionsAnswersNoDeviceAndForeignOriginGetsNothing()
        {
            var server = Serve(out _, out int port);
            try
            {
                Assert.Equal("No device found", Body(port, "OPTIONS", "/devices").Trim());
                Assert.Equal("", Body(port, "GET", "/devices", "Origin: http://foreign.example\r\n"));
                Assert.StartsWith("{", Body(port, "GET", "/devices", "Origin: https://www.vendor.example\r\n"));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void LoggerWritesLinesUpToItsLevelToTheFile()
        {
            string file = Path.GetTempFileName();
            Logger.Initialize(new[] { "-f", file, "-l", "debug", "-nobc" });
            Logger.LogDebug("debug line");
            Logger.LogChatty("chatty line");
            string log = File.ReadAllText(file);
            Assert.Contains("[DEBUG] debug line", log);
            Assert.DoesNotContain("chatty line", log);
            Assert.Contains(AppInfo.Name + " version " + AppInfo.Version, log);
        }
    }
}
