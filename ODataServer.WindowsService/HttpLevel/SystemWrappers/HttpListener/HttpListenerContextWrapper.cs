/*
 * Passes an HttpListenerContext's request and response through unchanged, so the OData handler
 * takes this type instead of the context itself.
 */
using System.Net;

namespace ODataServer.HttpLevel.SystemWrappers.HttpListener
{
    public class HttpListenerContextWrapper
    {
        private readonly HttpListenerContext _context;

        public HttpListenerContextWrapper(HttpListenerContext context)
        {
            _context = context;
        }

        public HttpListenerRequest Request
        {
            get { return _context.Request; }
        }

        public HttpListenerResponse Response
        {
            get { return _context.Response; }
        }
    }
}
