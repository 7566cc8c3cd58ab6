/*
 * The contract for an object that answers one listener context per call.
 */
using System.Net;

namespace SeltaRix.Extensions
{
    public interface ISeltaRixHandler
    {
        void HandleRequest(HttpListenerContext context);
    }
}
