using System.Linq;
using System.Net.NetworkInformation;

namespace ODataServer.Utils
{
    public static class NetworkHelper
    {
        /// <summary>
        /// False when a listener or a connection on this machine holds the port.
        /// </summary>
        public static bool IsPortAvailable(int port)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            return properties.GetActiveTcpListeners().All(endPoint => endPoint.Port != port)
                && properties.GetActiveTcpConnections().All(connection => connection.LocalEndPoint.Port != port);
        }
    }
}
