using System;
using System.Net;

namespace ODataServer.SystemNet
{
    public static class ServerFactory
    {
        /// <summary>
        /// Starts a listener on the prefix that already waits for a request with the callback.
        /// </summary>
        public static HttpListener GetConfiguredListener(string url, AsyncCallback callback)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            listener.BeginGetContext(callback, null);
            return listener;
        }
    }
}
