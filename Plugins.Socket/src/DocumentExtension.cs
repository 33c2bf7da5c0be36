/*
 * Receives JSON messages from browser extensions over a WebSocket and keeps the latest one per
 * process in DocumentSocketServer's static caches, which the retriever and status provider read.
 */
using System;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            IgnoreExtensions = true;
            OriginValidator = origin => origin == null || origin.Contains("-extension://");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
            // A later message for the same id or name overwrites the earlier one; names are
            // lowercased, so "Browser" and "browser" share one entry.
            if (message.ProcessId.HasValue)
                DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
            else
                DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
        }
    }
}
