// Stands in for the HybridDSP.Net.HTTP library: a small HTTP/1.1 server on 127.0.0.1 (one request per connection).
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HybridDSP.Net.HTTP
{
    public class HTTPServer
    {
        private readonly IHTTPRequestHandlerFactory factory;
        private readonly TcpListener listener;

        public HTTPServer(IHTTPRequestHandlerFactory factory, int port)
        {
            this.factory = factory;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "HTTPServer" }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                HTTPServerRequest request = HTTPServerRequest.Read(stream);
                if (request == null)
                {
                    return;
                }
                HTTPServerResponse response = new HTTPServerResponse();
                try
                {
                    factory.CreateRequestHandler(request).HandleRequest(request, response);
                }
                finally
                {
                    response.WriteTo(stream);
                }
            }
        }
    }
}
