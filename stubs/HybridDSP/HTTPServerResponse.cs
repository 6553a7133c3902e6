// Stands in for the HybridDSP.Net.HTTP library: collects status, headers and body, written out when the handler returns;
// as in the library, the status goes out with the headers at Send() or SendBuffer(), so a status set after it is lost.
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
            NotFound = 404,
            InternalServerError = 500
        }

        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private MemoryStream body = new MemoryStream();
        private HTTPStatus? sentStatus;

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
            sentStatus = Status;
            return body;
        }

        public void SendBuffer(byte[] buffer, string contentType)
        {
            sentStatus = Status;
            headers.RemoveAll(h => h.Key == "Content-Type");
            Add("Content-Type", contentType);
            body = new MemoryStream(buffer);
        }

        internal void WriteTo(Stream stream)
        {
            byte[] content = body.ToArray();
            StringBuilder head = new StringBuilder();
            HTTPStatus status = sentStatus ?? Status;
            head.Append("HTTP/1.1 ").Append((int)status).Append(' ').Append(Regex.Replace(status.ToString(), "(?<=[a-z])([A-Z])", " $1")).Append("\r\n");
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
