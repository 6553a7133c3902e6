/*
 * Runs the local HTTP server in-process on a loopback port and drives it with raw HTTP/1.1
 * requests over TcpClient, then checks the /devices JSON, the OPTIONS answer, Origin filtering and
 * the update routes, plus what the Logger writes to its file. Each server test builds its own
 * server through Serve and registers any event counters on the returned factory before it sends
 * requests. Each stops the server in finally, so the port is freed even when an assertion fails.
 * Reply returns the whole raw response, and Body cuts it down to the part after the header block.
 */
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
        static HTTPServer Serve(out RequestHandlerFactory factory, out int port) => Serve(out factory, out port, out _);

        static HTTPServer Serve(out RequestHandlerFactory factory, out int port, out DeviceAvailabilityManager devices)
        {
            // Binding port 0 lets the OS choose a free port, and the listener is stopped straight
            // away so that HTTPServer can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The returned manager lets a test add to CachedDevices directly, as the update test
            // does.
            devices = new DeviceAvailabilityManager("290B", null, null, null);
            // The download callback does nothing, so an update request cannot start a real
            // download; the DFU manager shares the same device manager and sees the same cached
            // devices.
            factory = new RequestHandlerFactory(devices, new DownloadManager((d, n) => { }), false, new DFUManager(devices), null);
            var server = new HTTPServer(factory, port);
            server.Start();
            return server;
        }

        static string Body(int port, string method, string path, string headers = "")
        {
            string reply = Reply(port, method, path, headers);
            // IndexOf finds the blank line that ends the headers, and the +4 skips its CRLFCRLF,
            // so only the body is returned.
            return reply.Substring(reply.IndexOf("\r\n\r\n") + 4);
        }

        static string Reply(int port, string method, string path, string headers)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                // The request ends with an empty line and has no body; any extra headers must each
                // end in CRLF, as the tests' Origin strings do.
                byte[] request = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers + "\r\n");
                stream.Write(request, 0, request.Length);
                // ReadToEnd returns only when the server closes the connection, so this depends on
                // the server closing after each reply.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void DevicesAnswersEmptyListWithAppStateAndCountsRequests()
        {
            var server = Serve(out var factory, out int port);
            int requests = 0;
            // The handler runs once per received request, so the two GETs below bring the count to
            // 2.
            factory.OnReceivedHTTPRequest += () => requests++;
            try
            {
                JObject devices = JObject.Parse(Body(port, "GET", "/devices"));
                Assert.Empty((JArray)devices["devices"]);
                // upToDate is 1 until ChangeUpdateAppStatus(true) is called, and the next reply
                // after that says 0.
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
                // OPTIONS with no device connected answers with a plain-text message rather than
                // JSON.
                Assert.Equal("No device found", Body(port, "OPTIONS", "/devices").Trim());
                // A foreign Origin gets an empty body while the vendor's https origin gets the
                // JSON object, so the filter looks at the Origin value itself.
                Assert.Equal("", Body(port, "GET", "/devices", "Origin: http://foreign.example\r\n"));
                Assert.StartsWith("{", Body(port, "GET", "/devices", "Origin: https://www.vendor.example\r\n"));
            }
            finally
            {
                server.Stop();
            }
        }

        // A request without Origin may come from any web page: it starts no update. The vendor's page
        // is refused a device update on low battery with 404.
        [Fact]
        public void UpdatesNeedTheVendorsOriginAndDeviceUpdateEnoughBattery()
        {
            var server = Serve(out var factory, out int port, out var devices);
            int appUpdates = 0;
            factory.OnDownloadApp += () => appUpdates++;
            devices.CachedDevices.Add(new Device { deviceSerial = "LOW1", batteryLevel = "10" });
            const string vendor = "Origin: https://www.vendor.example\r\n";
            try
            {
                // The app update count stays 0 after this Origin-less call and rises to 1 only
                // once the vendor header is sent.
                Body(port, "GET", "/updateapp");
                // The route uses the lowercase serial low1 for the device cached as LOW1, and the
                // 404 battery answer below shows the lookup still finds it.
                Assert.StartsWith("HTTP/1.1 200", Reply(port, "GET", "/devices/low1/update", ""));
                Assert.Equal(0, appUpdates);
                Body(port, "GET", "/updateapp", vendor);
                Assert.Equal(1, appUpdates);
                string reply = Reply(port, "GET", "/devices/low1/update", vendor);
                Assert.StartsWith("HTTP/1.1 404", reply);
                // The reason text is the last thing in the reply; a battery level of 10 is below
                // the 20 percent the message names.
                Assert.EndsWith("Battery less than 20%", reply.Trim());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void LoggerWritesLinesUpToItsLevelToTheFile()
        {
            // GetTempFileName creates an empty file, so anything read back from it was written by
            // the logger.
            string file = Path.GetTempFileName();
            // -f names the log file and -l sets the level; chatty lines are filtered out at debug
            // level, as the assertion below shows.
            Logger.Initialize(new[] { "-f", file, "-l", "debug", "-nobc" });
            Logger.LogDebug("debug line");
            Logger.LogChatty("chatty line");
            string log = File.ReadAllText(file);
            Assert.Contains("[DEBUG] debug line", log);
            Assert.DoesNotContain("chatty line", log);
            // Initialize also writes a line with the app name and version, which is checked
            // alongside the level filtering.
            Assert.Contains(AppInfo.Name + " version " + AppInfo.Version, log);
        }
    }
}
