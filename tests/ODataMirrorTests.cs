/*
 * Checks the server's ODataMirror route, which fetches the URL given in Route. A served file comes
 * back with its body and JSON content type, while a missing target and an unreachable port come
 * back as JSON errors with Code 404 and 504.
 */
using System.IO;
using SeltaRix;
using Xunit;

namespace Backend.Tests
{
    public class ODataMirrorTests
    {
        [Fact]
        public void MirrorsTargetBodyAndContentType()
        {
            string root = Http.TempRoot();
            File.WriteAllText(Path.Combine(root, "data.json"), "{\"value\":[1,2]}");
            int port = Http.FreePort();

            using (new HttpServer(root, port))
            {
                string url = "http://localhost:" + port + "/";
                var mirrored = Http.Send(url + "ODataMirror?Route=" + url + "data.json");

                Assert.Equal(200, mirrored.Status);
                Assert.StartsWith("application/json", mirrored.ContentType);
                Assert.Equal("{\"value\":[1,2]}", mirrored.Body);
            }
        }

        [Fact]
        public void AnswersTargetErrorsAsJson()
        {
            int port = Http.FreePort();

            using (new HttpServer(Http.TempRoot(), port))
            {
                string url = "http://localhost:" + port + "/";
                var missing = Http.Send(url + "ODataMirror?Route=" + url + "missing.txt");
                Assert.Equal(404, missing.Status);
                Assert.StartsWith("{\"Code\":404,", missing.Body);

                // A port from FreePort is released at once, so nothing listens there and the fetch
                // cannot connect.
                var closed = Http.Send(url + "ODataMirror?Route=http://localhost:" + Http.FreePort() + "/");
                Assert.Equal(504, closed.Status);
                Assert.StartsWith("{\"Code\":504,", closed.Body);
            }
        }
    }
}
