/*
 * Provides helpers for the tests: a free loopback port, a new empty temp folder, and one HTTP
 * request that returns the status, content type and body. Test parallelization is turned off for
 * the whole assembly.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    static class Http
    {
        public static int FreePort()
        {
            // Port 0 lets the OS choose a port, which is read back and released for the caller to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>Sends a request and returns the status code, the content type and the body.</summary>
        public static (int Status, string ContentType, string Body) Send(string url, string method = "GET", string body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (body != null)
                using (var writer = new StreamWriter(request.GetRequestStream()))
                    writer.Write(body);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return ((int)response.StatusCode, response.ContentType, reader.ReadToEnd());
        }
    }
}
