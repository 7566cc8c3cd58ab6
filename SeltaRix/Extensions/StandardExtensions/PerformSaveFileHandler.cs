using System.IO;
using System.Net;

namespace SeltaRix.Extensions.StandardExtensions
{
    /// <summary>
    /// Standard file storage handler: stores the body of a POST or PUT under the server's root folder,
    /// at the path given by the query parameter FileName.
    /// </summary>
    public class PerformSaveFileHandler : BaseSeltaRixHandler
    {
        public PerformSaveFileHandler(TELLANOServerConfigInfo serverInfo)
            : base(serverInfo)
        {
        }

        public override void HandleRequest(HttpListenerContext context)
        {
            string fileName = context.Request.QueryString["FileName"];

            if (context.Request.HttpMethod != "POST" && context.Request.HttpMethod != "PUT")
            {
                context.Response.StatusCode = 405;
            }
            else if (string.IsNullOrEmpty(fileName))
            {
                context.Response.StatusCode = 400;
            }
            else
            {
                string filePath = Path.Combine(_serverInfo.rootPath, fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                using (var fs = File.Create(filePath))
                {
                    context.Request.InputStream.CopyTo(fs);
                }

                if (GetIsLoggingUse())
                    _serverInfo.logger.Info(string.Format("Save file to path {0}", filePath));
            }
            context.Response.Close();
        }
    }
}
