/*
 * Tests three things: the OData handler behind a real listener, the service's start and stop
 * through its lifecycle methods with Mono's event log sent to a temp folder, and the port check
 * against a live connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ODataServer.HttpLevel;
using ODataServer.HttpLevel.SystemWrappers.HttpListener;
using ODataServer.SystemNet;
using ODataServer.Utils;
using ODataServer.WindowsService;
using Xunit;

namespace Backend.Tests
{
    public class ODataServerTests
    {
        /// <summary>
        /// Lets the test call OnStart and OnStop directly, which runs the service without a service
        /// controller.
        /// </summary>
        private class StartableService : ODataServerService
        {
            public void StartService()
            {
                OnStart(null);
            }

            public void StopService()
            {
                OnStop();
            }
        }

        [Fact]
        public void HandlerServesDocumentMetadataSetsAndEntities()
        {
            var handler = new ODataHTTPRequestHandlerFactory().GetODataHTTPRequestHandler("/odata/");
            string url = "http://localhost:" + Http.FreePort() + "/";
            HttpListener listener = null;
            // Ends the pending accept and starts the next one before handling, so the listener
            // keeps taking the test's later requests.
            void OnContext(IAsyncResult ar)
            {
                var context = listener.EndGetContext(ar);
                listener.BeginGetContext(OnContext, null);
                handler.HandleODataRequest(new HttpListenerContextWrapper(context));
            }
            listener = ServerFactory.GetConfiguredListener(url, OnContext);
            // Requests go under the handler's prefix, while the listener itself was registered on
            // the root URL.
            url += "odata/";

            try
            {
                Assert.Contains("{\"@odata.context\":\"" + url + "$metadata\",\"value\":[{\"name\":\"Categories\",\"kind\":\"EntitySet\",\"url\":\"Categories\"}", Http.Send(url).Body);
                string metadata = Http.Send(url + "$metadata").Body;
                Assert.Contains("<Property Name=\"UnitPrice\" Type=\"Edm.Decimal\" />", metadata);
                Assert.Contains("<EntitySet Name=\"Products\" EntityType=\"NorthWind.Product\" />", metadata);

                string products = Http.Send(url + "Products").Body;
                Assert.StartsWith("{\"@odata.context\":\"" + url + "$metadata#Products\",\"value\":[{\"ProductID\":1,", products);
                // Counting the "ProductID": key counts the rows, so the sample Products table must
                // hold 12.
                Assert.Equal(12, products.Split(new[] { "\"ProductID\":" }, StringSplitOptions.None).Length - 1);

                Assert.Equal((200, "application/json;odata.metadata=minimal; charset=utf-8",
                    "{\"@odata.context\":\"" + url + "$metadata#Products/$entity\",\"ProductID\":5,\"ProductName\":\"Chef Anton\\u0027s Gumbo Mix\"," +
                    "\"CategoryID\":2,\"QuantityPerUnit\":\"36 boxes\",\"UnitPrice\":21.35,\"UnitsInStock\":0,\"Discontinued\":true}"), Http.Send(url + "Products(5)"));
                Assert.Contains("\"CategoryName\":\"Seafood\"", Http.Send(url + "Categories(8)").Body);

                // Covers three ways to get a 404: no row with key 99, a key that cannot be
                // converted to the key column's type, and an unknown set name.
                foreach (string missing in new[] { "Products(99)", "Products(x)", "Suppliers" })
                {
                    var answer = Http.Send(url + missing);
                    Assert.Equal(404, answer.Status);
                    Assert.StartsWith("{\"error\":{\"code\":", answer.Body);
                }
                Assert.Equal(405, Http.Send(url + "Products", "POST", "{}").Status);
            }
            finally
            {
                // Stops the listener even when an assertion fails, so the port is freed.
                listener.Stop();
            }
        }

        [Fact]
        public void ServiceStartsFromConfigOnlyWhenItsPortIsFree()
        {
            string eventLogFolder = Http.TempRoot();
            // Makes Mono's EventLog write its entries as files in this folder, which ReadEventLog
            // reads back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogFolder);
            string url = "http://localhost:18090/odata/";

            // Holding the port first must make the start throw and log that the port is in use.
            // After the failure nothing listens, so Send gets no response and rethrows.
            var holder = new TcpListener(IPAddress.Loopback, 18090);
            holder.Start();
            Assert.ThrowsAny<Exception>(() => new StartableService().StartService());
            holder.Stop();
            Assert.Contains("Port 18090 is in use", ReadEventLog(eventLogFolder));
            Assert.Throws<WebException>(() => Http.Send(url));

            var service = new StartableService();
            service.StartService();
            Assert.Equal(200, Http.Send(url + "Products(1)").Status);
            service.StopService();

            string entries = ReadEventLog(eventLogFolder);
            Assert.Contains("ODataServer starting", entries);
            Assert.Contains("Listening for prefixes: http://+:18090/", entries);
            // The stop entry must be last, so trailing NULs, spaces and newlines are trimmed from
            // the log text first.
            Assert.EndsWith("ODataServer stopped", entries.TrimEnd('\0', ' ', '\n'));
        }

        [Fact]
        public void PortHeldByConnectionIsNotAvailable()
        {
            // A connected client and listener: both the client's local port and the listener's
            // port belong to live connections, so neither may be reported free.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            using (var client = new TcpClient())
            {
                client.Connect((IPEndPoint)server.LocalEndpoint);
                Assert.False(NetworkHelper.IsPortAvailable(((IPEndPoint)client.Client.LocalEndPoint).Port));
                Assert.False(NetworkHelper.IsPortAvailable(((IPEndPoint)server.LocalEndpoint).Port));
            }
            server.Stop();
        }

        /// <summary>
        /// Log files are named by number and read in numeric order, so "10" follows "9", then
        /// joined into one text.
        /// </summary>
        private static string ReadEventLog(string folder)
        {
            return string.Concat(Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories)
                .OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file)))
                .Select(File.ReadAllText));
        }
    }
}
