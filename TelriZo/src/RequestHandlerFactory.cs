/*
 * Connects the local HTTP server to one LocalHostHandler built at construction. Every
 * CreateRequestHandler call raises OnReceivedHTTPRequest and returns that same instance. The
 * handler's update and download events are re-raised as the factory's own events.
 */
using System.Diagnostics;
using HybridDSP.Net.HTTP;

namespace TelriZo.Upnp
{
    /// <summary>
    /// Hands every request of the local HTTP server to the one LocalHostHandler and passes its events on.
    /// </summary>
    public class RequestHandlerFactory : IHTTPRequestHandlerFactory
    {
        public event ReceivedGetRequest OnReceivedUpdateRequest;
        public event ReceivedAppRequest OnReceivedHTTPRequest;
        public event ReceivedAppRequest OnDownloadApp;
        private LocalHostHandler handler;

        public RequestHandlerFactory(DeviceAvailabilityManager deviceAvailabilityManager, DownloadManager downloadManager, bool appUpdate, DFUManager dfuManager, Stopwatch watch)
        {
            handler = new LocalHostHandler(deviceAvailabilityManager, downloadManager, appUpdate, dfuManager, watch);
            // The lambdas read the factory's events when they fire, so subscribers added after
            // construction are still reached. With no subscriber, ?. does nothing.
            handler.OnReceivedUpdateRequest += serial => OnReceivedUpdateRequest?.Invoke(serial);
            handler.OnDownloadApp += () => OnDownloadApp?.Invoke();
        }

        public IHTTPRequestHandler CreateRequestHandler(HTTPServerRequest request)
        {
            // Raised before the handler runs, for every request whatever its URI.
            OnReceivedHTTPRequest?.Invoke();
            return handler;
        }

        public void ChangeUpdateAppStatus(bool update)
        {
            // The handler is shared, so this affects every later request.
            handler.SetAppUpdateAvailable(update);
        }
    }
}
