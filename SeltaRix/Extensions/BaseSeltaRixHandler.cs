/*
 * Holds the server settings shared by handlers and reports whether logging is on from their
 * useLogging flag; each subclass supplies HandleRequest.
 */
using System.Net;

namespace SeltaRix.Extensions
{
    public abstract class BaseSeltaRixHandler : ISeltaRixHandler
    {
        protected readonly TELLANOServerConfigInfo _serverInfo;

        protected BaseSeltaRixHandler(TELLANOServerConfigInfo serverInfo)
        {
            _serverInfo = serverInfo;
        }

        public bool GetIsLoggingUse()
        {
            return _serverInfo.useLogging;
        }

        public abstract void HandleRequest(HttpListenerContext context);
    }
}
