// Stands in for the HybridDSP.Net.HTTP library: picks the handler for each request.
namespace HybridDSP.Net.HTTP
{
    public interface IHTTPRequestHandlerFactory
    {
        IHTTPRequestHandler CreateRequestHandler(HTTPServerRequest request);
    }
}
