// Stands in for the HybridDSP.Net.HTTP library: a request read from the connection (request line, headers, body).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HybridDSP.Net.HTTP
{
    public class HTTPServerRequest
    {
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private byte[] body = new byte[0];

        public string Method { get; private set; }
        public string URI { get; private set; }

        public string Origin
        {
            get { return headers.TryGetValue("Origin", out string origin) ? origin : ""; }
        }

        public Stream GetRequestStream()
        {
            return new MemoryStream(body, false);
        }

        internal static HTTPServerRequest Read(Stream stream)
        {
            string[] requestLine = (ReadLine(stream) ?? "").Split(' ');
            if (requestLine.Length < 3)
            {
                return null;
            }
            HTTPServerRequest request = new HTTPServerRequest { Method = requestLine[0], URI = requestLine[1] };
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    request.headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            if (request.headers.TryGetValue("Content-Length", out string length) && int.TryParse(length, out int size) && size > 0)
            {
                request.body = new byte[size];
                int read = 0;
                for (int n; read < size && (n = stream.Read(request.body, read, size - read)) > 0; read += n) { }
                Array.Resize(ref request.body, read);
            }
            return request;
        }

        // Reads one header line byte by byte so the body stays in the stream.
        private static string ReadLine(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    bytes.Add((byte)b);
                }
            }
            return b < 0 && bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
        }
    }
}
