/*
 * Tests the SeltaRix server end to end: the console program's start and its bad-port error, files
 * and folder listings under escaped paths, storing a posted body, the logging switch and the
 * content type lookup.
 */
using System;
using System.IO;
using System.Linq;
using log4net.Appender;
using log4net.Config;
using SeltaRix;
using SeltaRix.Utils;
using Xunit;

namespace Backend.Tests
{
    public class SeltaRixTests
    {
        /// <summary>
        /// Runs the program's non-public static Main through reflection with Console.Out
        /// redirected, so its printed text comes back as a string. The original writer is restored
        /// even when Main throws.
        /// </summary>
        private static string RunProgram(params string[] args)
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                Type.GetType("CydeTia.SimpleWebServer.Program, CydeTia.SimpleWebServer")
                    .GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void ProgramStartsServerOrPrintsErrorForBadPort()
        {
            string root = Http.TempRoot();
            int port = Http.FreePort();

            // The arguments are the root folder, the port and the logging flag, and the next
            // request checks that the started server actually answers.
            string output = RunProgram(root, port.ToString(), "false");

            Assert.Contains("Сервер запущен успешно.", output);
            Assert.Equal(200, Http.Send("http://localhost:" + port + "/").Status);

            // A non-numeric port must print the parse error instead of the startup message.
            output = RunProgram(root, "port", "false");
            Assert.DoesNotContain("Сервер запущен", output);
            Assert.Contains("Input string was not in a correct format.", output);
        }

        [Fact]
        public void ServesFilesFoldersAndMissingPaths()
        {
            string root = Http.TempRoot();
            Directory.CreateDirectory(Path.Combine(root, "sub dir"));
            File.WriteAllText(Path.Combine(root, "sub dir", "a page.html"), "<p>page</p>");
            int port = Http.FreePort();

            using (new HttpServer(root, port))
            {
                string url = "http://localhost:" + port + "/";
                // The %20 escapes are decoded, so this reads "sub dir/a page.html", typed
                // text/html from its extension. The query string in the next request leaves the
                // answer unchanged.
                var file = Http.Send(url + "sub%20dir/a%20page.html");
                Assert.Equal((200, "text/html", "<p>page</p>"), file);
                Assert.Equal(file, Http.Send(url + "sub%20dir/a%20page.html?v=2"));

                var listing = Http.Send(url);
                // Listing links use the decoded path rooted at '/'.
                Assert.Contains("<a href=\"/sub dir\">sub dir</a>", listing.Body);
                Assert.Contains("<a href=\"/sub dir/a page.html\">a page.html</a>", Http.Send(url + "sub%20dir").Body);

                Assert.Equal(404, Http.Send(url + "missing.txt").Status);

                // An exclusive lock makes the server's read fail, and the server answers that with
                // 500.
                using (File.Open(Path.Combine(root, "sub dir", "a page.html"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.Equal(500, Http.Send(url + "sub%20dir/a%20page.html").Status);
            }
        }

        [Fact]
        public void SaveFileStoresBodyAndNeedsFileName()
        {
            string root = Http.TempRoot();
            int port = Http.FreePort();

            using (new HttpServer(root, port))
            {
                string url = "http://localhost:" + port + "/";
                Assert.Equal(200, Http.Send(url + "SaveFile?FileName=notes/saved.txt", "POST", "stored body").Status);
                Assert.Equal("stored body", Http.Send(url + "notes/saved.txt").Body);

                // Without FileName nothing is written, so the root still holds only the notes
                // folder.
                Assert.Equal(400, Http.Send(url + "SaveFile", "POST", "lost").Status);
                Assert.Single(Directory.GetFileSystemEntries(root));

                // A FileName that names an existing folder cannot be created as a file, so the
                // server answers 500.
                Assert.Equal(500, Http.Send(url + "SaveFile?FileName=notes", "POST", "onto a folder").Status);
            }
        }

        [Fact]
        public void LogsOnlyWhenLoggingIsOn()
        {
            // The memory appender collects every log4net event raised while the servers start.
            var appender = new MemoryAppender();
            BasicConfigurator.Configure(appender);

            // The third argument switches logging: off leaves no events, and on records the
            // initialisation message.
            using (new HttpServer(Http.TempRoot(), Http.FreePort(), false))
                Assert.Empty(appender.PopAllEvents());

            using (new HttpServer(Http.TempRoot(), Http.FreePort(), true))
                Assert.Contains(appender.PopAllEvents(), e => e.RenderedMessage == "Server was initialised succesfully");
        }

        [Fact]
        public void ContentTypeIgnoresCaseAndFallsBack()
        {
            Assert.Equal("image/png", WebFeaturesHelper.getcontentType(".PNG"));
            Assert.Equal("application/octet-stream", WebFeaturesHelper.getcontentType(".bin"));
        }
    }
}
