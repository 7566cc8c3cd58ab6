using System.Data;
using System.IO;

namespace ODataServer.HttpLevel
{
    public class ODataHTTPRequestHandlerFactory
    {
        /// <summary>
        /// A handler for the requests under the URL prefix, serving the sample data file shipped beside the service.
        /// </summary>
        public ODataHttpRequestHandler GetODataHTTPRequestHandler(string urlPrefix)
        {
            var data = new DataSet();
            data.ReadXml(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "NorthWind.xml"));
            return new ODataHttpRequestHandler(urlPrefix, data);
        }
    }
}
