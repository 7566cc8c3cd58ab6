using System.Linq;
using System.Net.NetworkInformation;

namespace ODataServer.Utils
{
    public static class NetworkHelper
    {
        /// <summary>
        /// False when a listener or a connection on this machine holds the port; a closed connection that waits out
        /// its TIME_WAIT does not. Under Mono the active connections hold the listeners too (in the Listen state),
        /// while its listener list also names every closed connection's end point, so only the connections are read.
        /// </summary>
        public static bool IsPortAvailable(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .All(connection => connection.LocalEndPoint.Port != port || connection.State == TcpState.TimeWait);
        }
    }
}
