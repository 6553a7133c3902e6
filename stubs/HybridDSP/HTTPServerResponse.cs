// Stands in for the HybridDSP.Net.HTTP library: collects status, headers and body, written out when the handler returns.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace HybridDSP.Net.HTTP
{
    public class HTTPServerResponse
    {
        public enum HTTPStatus
        {
            OK = 200,
            NotFound = 404
        }

        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private MemoryStream body = new MemoryStream();

        public HTTPStatus Status { get; set; } = HTTPStatus.OK;

        public HTTPStatus StatusAndReason
        {
            get { return Status; }
            set { Status = value; }
        }

        public void Add(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public Stream Send()
        {
            return body;
        }

        public void SendBuffer(byte[] buffer, string contentType)
        {
            headers.RemoveAll(h => h.Key == "Content-Type");
            Add("Content-Type", contentType);
            body = new MemoryStream(buffer);
        }

        internal void WriteTo(Stream stream)
        {
            byte[] content = body.ToArray();
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append((int)Status).Append(' ').Append(Regex.Replace(Status.ToString(), "(?<=[a-z])([A-Z])", " $1")).Append("\r\n");
            foreach (KeyValuePair<string, string> header in headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            head.Append("Content-Length: ").Append(content.Length).Append("\r\nConnection: close\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(content, 0, content.Length);
        }
    }
}
