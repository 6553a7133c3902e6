// Stand-in for the vendor's web service that TelriZo posts to (ZentatroHttpPostImpl), its firmware
// downloads and the application appcast. Answers from a catalogue file; listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZentatroServer
{
    class Product
    {
        public int Pid;
        public string Name, CodeName, FirmwareId, Version, Kind;
    }

    partial class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string cataloguePath;
        private readonly string appVersion;
        private readonly HashSet<string> installs = new HashSet<string>();
        private readonly Dictionary<string, int> registered = new Dictionary<string, int>();

        private Server(int port, string catalogue, string appVersion)
        {
            cataloguePath = catalogue;
            this.appVersion = appVersion;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = 51600;
            string catalogue = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.txt");
            string version = "1.0.0.0";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--catalogue") catalogue = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--app-version") version = args[i + 1];
            }
            Server server = new Server(port, catalogue, version);
            server.listener.Start();
            Console.WriteLine("ZentatroServer listening on 127.0.0.1:" + port + ", catalogue " + catalogue + ", app version " + version);
            while (true)
            {
                HttpListenerContext ctx = server.listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => server.Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string path = req.Url.AbsolutePath;
            Console.WriteLine(req.HttpMethod + " " + req.RawUrl + (body.Length > 0 ? " " + body : ""));
            string baseUrl = req.Url.GetLeftPart(UriPartial.Authority);
            byte[] reply = null;
            string contentType = "application/json";
            try
            {
                if (req.HttpMethod == "GET")
                {
                    string name = Path.GetFileName(path);
                    if (path == "/appcast.xml")
                    {
                        reply = Encoding.UTF8.GetBytes(Appcast(baseUrl));
                        contentType = "application/rss+xml";
                    }
                    else if (path == "/app/" + AppFileName())
                    {
                        reply = Zip("TelriZo-" + appVersion + "/readme.txt", Encoding.UTF8.GetBytes("TelriZo " + appVersion + "\n"));
                        contentType = "application/zip";
                    }
                    else if (path.StartsWith("/firmware/"))
                    {
                        Product p = ReadCatalogue().FirstOrDefault(x => FileName(x) == name);
                        if (p != null)
                        {
                            reply = Package(p);
                            contentType = "application/octet-stream";
                        }
                    }
                }
                else if (req.HttpMethod == "POST")
                {
                    string[] parts = path.Trim('/').Split('/');
                    string id = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : null;
                    JObject answer = Answer(parts[0], id, JObject.Parse(body), baseUrl);
                    if (answer != null)
                    {
                        reply = Encoding.UTF8.GetBytes(answer.ToString(Newtonsoft.Json.Formatting.None));
                    }
                }
                ctx.Response.StatusCode = reply == null ? 404 : 200;
            }
            catch (Exception e)
            {
                Console.WriteLine("  error: " + e.Message);
                ctx.Response.StatusCode = 400;
            }
            if (reply == null)
            {
                reply = Encoding.UTF8.GetBytes(Reply(ctx.Response.StatusCode, ctx.Response.StatusCode == 404 ? "not found" : "bad request").ToString(Newtonsoft.Json.Formatting.None));
            }
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = reply.Length;
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// One route per request type. A device token that does not verify is refused on every route.
        /// </summary>
        private JObject Answer(string route, string id, JObject req, string baseUrl)
        {
            string serial = (string)req["device_serial"];
            string token = (string)req["token_device"];
            if (token != null && !Verify(serial, token))
            {
                return Reply(401, new JObject { ["status"] = "INVALID_TOKEN" });
            }
            int pid;
            Product p = null;
            lock (registered)
            {
                if (int.TryParse((string)req["product_id"], out pid) || (serial != null && registered.TryGetValue(serial, out pid)) || int.TryParse(id, out pid))
                {
                    p = ReadCatalogue().FirstOrDefault(x => x.Pid == (pid & 0xFFF0));
                }
            }
            switch (route)
            {
                case "InstallsCreate":
                    lock (installs)
                    {
                        return Reply(200, new JObject { ["install"] = installs.Add((string)req["token_app"] ?? "") ? "created" : "known" });
                    }
                case "DeviceRegister":
                    lock (registered)
                    {
                        bool known = registered.ContainsKey(serial);
                        registered[serial] = pid;
                        return Reply(200, new JObject { ["status"] = known ? "ALREADY_REGISTERED" : "REGISTERED" });
                    }
                case "GetCodeName":
                    return p == null ? Reply(404, "unknown product") : Reply(200, new JObject { ["firmware_codename"] = p.CodeName });
                case "DeviceName":
                    return p == null ? Reply(404, "unknown product") : Reply(200, new JObject { ["product_name"] = p.Name });
                case "LatestFirmware":
                case "FirmwareCheck":
                case "UpdateStarted":
                    return p == null ? Reply(404, "unknown product") : Reply(200, new JObject { ["product_firmware"] = Firmware(p, baseUrl) });
                case "UpdateComplete":
                case "UpdateFailure":
                case "Log":
                case "HideWhenInactive":
                case "DeviceRename":
                    return Reply(200, new JObject { ["received"] = route });
            }
            return null;
        }

        private static bool Verify(string serial, string token)
        {
            try
            {
                return BCrypt.Net.BCrypt.Verify(serial, token);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static JObject Reply(int code, JToken data)
        {
            return new JObject { ["code"] = code, ["data"] = data };
        }

        private List<Product> ReadCatalogue()
        {
            return File.ReadAllLines(cataloguePath)
                .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"))
                .Select(l => l.Split('|').Select(f => f.Trim()).ToArray())
                .Select(f => new Product { Pid = Convert.ToInt32(f[0], 16), Name = f[1], CodeName = f[2], FirmwareId = f[3], Version = f[4], Kind = f[5] })
                .ToList();
        }

        private static JObject Firmware(Product p, string baseUrl)
        {
            string[] v = p.Version.Split('.');
            string date = File.GetLastWriteTimeUtc(typeof(Server).Assembly.Location).ToString("yyyy-MM-dd");
            return new JObject
            {
                ["product_id"] = p.Pid.ToString(),
                ["firmware_id"] = p.FirmwareId,
                ["firmware_created"] = date,
                ["firmware_release_date"] = date,
                ["firmware_description"] = p.Name + " firmware " + p.Version,
                ["firmware_version_major"] = v[0],
                ["firmware_version_minor"] = v[1],
                ["firmware_version_revision"] = v[2],
                ["firmware_release_notes"] = "",
                ["firmware_file_url"] = baseUrl + "/firmware/" + FileName(p),
                ["firmware_codename"] = p.CodeName
            };
        }

        private static string FileName(Product p)
        {
            return p.CodeName + "_" + p.Pid.ToString("X4") + "_" + p.FirmwareId + (p.Kind == "bcd" ? ".zip" : ".dfu");
        }

        private string AppFileName()
        {
            return "TelriZo-" + appVersion + ".zip";
        }

        private string Appcast(string baseUrl)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                   "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\">\n" +
                   "<channel><title>TelriZo</title>\n" +
                   "<item><title>TelriZo " + appVersion + "</title>" +
                   "<enclosure url=\"" + baseUrl + "/app/" + AppFileName() + "\" sparkle:version=\"" + appVersion + "\" type=\"application/zip\" /></item>\n" +
                   "</channel></rss>\n";
        }

        private static byte[] Zip(string entryName, byte[] content)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create))
                using (Stream s = zip.CreateEntry(entryName).Open())
                {
                    s.Write(content, 0, content.Length);
                }
                return ms.ToArray();
            }
        }
    }
}
