/*
 * Supplies document details for the active application from what a browser extension last reported
 * for its process name and id.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    public class SocketDocumentRetreiver : IDocumentRetreiver
    {
        private readonly DocumentSocketServer _server;
        public SocketDocumentRetreiver()
        {
            // The server instance is created here, but lookups go through the static GetDocument.
            _server = new DocumentSocketServer();
        }

        public DocumentInfo? GetDocument(ApplicationInfo application)
        {
            return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
        }
    }
}
