// Stands in for the HybridDSP.Net.HTTP library: the handler a request is given to.
namespace HybridDSP.Net.HTTP
{
    public interface IHTTPRequestHandler
    {
        void HandleRequest(HTTPServerRequest request, HTTPServerResponse response);
    }
}
