/*
 * Serves HTTP requests on localhost: each request is routed either to a handler object registered
 * for its path, or to the file system under a root folder. The constructor first builds the route
 * table from an XML config file, then starts the listener and arms the first asynchronous accept.
 * Routes come from one built-in save-file handler plus handler classes loaded by reflection from
 * DLLs named in the config. Each accepted request re-arms the accept in requestWait. Unmatched
 * paths fall through to a directory listing, a file download or a 404, and exceptions become a 500
 * where a context exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using log4net;
using SeltaRix.Extensions;
using SeltaRix.Extensions.StandardExtensions;
using SeltaRix.Utils;
using System.Diagnostics;

namespace SeltaRix
{
    public class HttpServer : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private TELLANOServerConfigInfo _configInfo;

        /// <summary>
        /// Copy buffer size for file downloads: 512*1024 = 524288 bytes per read/write round.
        /// </summary>
        private const int bufferSize = 512*1024;
        private readonly HttpListener http;

        //list with all route handlers
        private IList<RouteDefinition> _routeHandlersList { get; set; }
        /// <summary>
        /// Holds only the built-in handler, at index 0; InitRouteHandlers relies on that position
        /// when it maps the save-file route.
        /// </summary>
        private IList<ISeltaRixHandler> _handlersList = null;

        private void RegisterStandardServerExtensions(IList<ISeltaRixHandler> serverHandlersList)
        {
            serverHandlersList.Add(new PerformSaveFileHandler(_configInfo));
        }

        /// <summary>
        /// Reads the RouteMapping and ExtensionHandlers sections of the config and fills
        /// _routeHandlersList in order: the built-in save-file route first, then custom handlers in
        /// config order. Since requestWait takes the first route that matches, this order decides
        /// which handler wins a shared route.
        /// </summary>
        private void InitRouteHandlers(string configFileName, bool useLogging = true)
        {
            Console.WriteLine("Try to initialize configuration file");

            // The config is resolved next to the executing assembly, not the process working
            // directory, so the server finds it however it is launched.
            string configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), configFileName);
            _handlersList = new List<ISeltaRixHandler>();

            RegisterStandardServerExtensions(_handlersList);

            XmlDocument doc = new XmlDocument();
            doc.Load(configFilePath);
            XDocument xdoc = XDocument.Load(new XmlNodeReader(doc));

            IEnumerable<XElement> handlersElementsList = xdoc.Root.Descendants("ExtensionHandlers");

            // Each RouteMapping/add element pairs a Route with a TargetClassName. Lookups below
            // match on class name only and take the first such element, so a class gets at most
            // one route.
            IEnumerable<XElement> routingMappingsElementsList=xdoc.Root.Descendants("RouteMapping").Descendants("add");
            
            _routeHandlersList = new List<RouteDefinition>();

            string logString = string.Empty;

            //Append standard file storege handler definition
            XElement mapFileRoutingMappingNode=routingMappingsElementsList.FirstOrDefault(X => X.Attribute("TargetClassName").Value == "PerformSaveFileHandler");
            if (mapFileRoutingMappingNode != null)
            {
                string routeName = mapFileRoutingMappingNode.Attribute("Route").Value;

                _routeHandlersList.Add(new RouteDefinition()
                    {
                        Route = routeName,
                        HandlerInstance = _handlersList.FirstOrDefault()
                    });

                logString = string.Format("Add mapping configuration for route {0} with handler <{1}>",
                                          routeName, "PerformSaveFileHandler");
                    Console.WriteLine(logString);

                    if (useLogging)
                        log.Debug(logString);
            }

            logString = string.Format("Have {0} custom handlers in config file ",
                                          handlersElementsList.Descendants("add").Count());
                Console.WriteLine(logString);

                if (useLogging)
                    log.Debug(logString);
            //Now parse server custom extenssions
            foreach (var item in handlersElementsList.Descendants("add"))
            {
                // These three attributes are read with .Value, so an add element missing any of
                // them throws and stops initialisation.
                string handlerDLLFileName = item.Attribute("DllFileName").Value;
                string handlerClassName = item.Attribute("TargetClassName").Value;
                string handlerClassNameSpace = item.Attribute("TargetClassNameSpace").Value;

                // Example: namespace "My.Ext" and class "Upload" give "My.Ext.Upload", the name
                // looked up in the loaded DLL.
                string handlerClassFullName = string.Format("{0}.{1}", handlerClassNameSpace, handlerClassName);

                logString = string.Format("Create route Handler object with reflection for class name <{0}>",
                                          handlerClassName);
                Console.WriteLine(logString);

                if (useLogging)
                    log.Debug(logString);

                //Instanciate reflection route handler
                ISeltaRixHandler handlerInstance =
                    Activator.CreateInstance(Assembly.LoadFrom(handlerDLLFileName).GetType(handlerClassFullName),
                                             _configInfo) as ISeltaRixHandler;

                // The instance is built with _configInfo as its only constructor argument, so a
                // custom handler class needs a constructor that accepts that config object.
                logString = string.Format("Register custom request handler with class name <{0}>", handlerClassName);
                Console.WriteLine(logString);

                if (useLogging)
                    log.Debug(logString);

                XElement mapCustomRoutingMappingNode =
                    routingMappingsElementsList.FirstOrDefault(X => X.Attribute("TargetClassName").Value == handlerClassName);

                // A handler with no matching RouteMapping entry is still instantiated but gets no
                // route, so requests never reach it.
                if (mapCustomRoutingMappingNode != null)
                {
                    string routeName = mapCustomRoutingMappingNode.Attribute("Route").Value;

                    _routeHandlersList.Add(new RouteDefinition()
                                               {
                                                   Route = routeName,
                                                   HandlerInstance = handlerInstance
                                               });

                    logString = string.Format("Add mapping configuration for route {0} with handler <{1}>",
                                              routeName, handlerClassName);
                    Console.WriteLine(logString);

                    if (useLogging)
                        log.Debug(logString);
                }
            }

        }

        /// <summary>
        /// Sets up the shared config, loads routes, then starts listening. Routes are built before
        /// http.Start so the first request already sees the complete table.
        /// </summary>
        public HttpServer(string rootPath, int port, bool useLogging = false)
        {
            
            // A trailing double-quote character is removed from the root path before it is stored.
            if (rootPath[rootPath.Length - 1] == '\"')
            {
                rootPath = rootPath.Substring(0, rootPath.Length - 1);
            }

            _configInfo = new TELLANOServerConfigInfo() { useLogging = useLogging, rootPath = Path.Combine(rootPath), logger = log };

            string logString = string.Format("Try to initialise server to path {0} on port {1}",
                rootPath,
                port.ToString());

            if (_configInfo.useLogging)
                log.Info(logString);

            Console.WriteLine(logString);

            if (useLogging)
                log.Debug(logString);

            InitRouteHandlers("SeltaRixConfig.config", useLogging);

            http = new HttpListener();

            // Only the localhost host name is registered as a prefix, so requests that use another
            // host name do not match it.
            http.Prefixes.Add(string.Format("http://localhost:{0}/", port));

            http.Start();
            // Starts the accept loop; from here on, requestWait keeps it going by re-arming itself
            // for each request.
            http.BeginGetContext(requestWait, null);
            logString = "Server was initialised succesfully";

            if (_configInfo.useLogging)
                log.Info(logString);
        }

        public void Dispose()
        {
            // Stopping the listener completes the pending accept, so requestWait runs once more
            // and takes the IsListening branch instead of calling EndGetContext.
            http.Stop();
            Console.WriteLine("Perform server dispose");

            if (_configInfo.useLogging)
                log.Info(String.Format("Perform server dispose"));
        }

        /// <summary>
        /// Callback for one accepted connection. It re-arms the next accept before finishing this
        /// one, so further requests can be taken while this one is being handled.
        /// </summary>
        private void requestWait(IAsyncResult ar)
        {
            //Check to Prevent InvalidOperationException on startup
            if (!http.IsListening)
            {
                if (_configInfo.useLogging)
                    log.Debug("Catch request, but return nothing, because http.IsListening == false");
                    
                return;
            }

            HttpListenerContext ctx = null;
            try
            {
                if (_configInfo.useLogging)
                    log.Debug("Try to perform operation 'http.BeginGetContext(requestWait, null);'");
                // Re-arming happens before EndGetContext so that a failure in this request still
                // leaves the loop running.
                http.BeginGetContext(requestWait, null);

                if (_configInfo.useLogging)
                    log.Debug("Try to perform operation 'http.EndGetContext(ar);'");
                ctx = http.EndGetContext(ar);

                string rawRouteString = WebFeaturesHelper.tuneUrl(ctx.Request.RawUrl);
                
                if (_configInfo.useLogging)
                    Console.WriteLine("Handle request for route {0}", rawRouteString);

                bool isRouteHandlerMatch = false;
                
                foreach (var item in _routeHandlersList)
                {
                    // Only the path before any '?' is compared, and it must equal the route
                    // exactly. Example: "upload?id=3" matches route "upload". The loop breaks on
                    // the first match, in table order.
                    if (rawRouteString.Split('?')[0] == item.Route)
                    {
                        isRouteHandlerMatch = true;
                        item.HandlerInstance.HandleRequest(ctx);
                        break;
                    }
                }
                if (!isRouteHandlerMatch)
                {

                    // An empty route maps to the root folder itself, which then produces a listing
                    // of the root.
                    string filename = string.IsNullOrEmpty(rawRouteString) ? _configInfo.rootPath : Path.Combine(this._configInfo.rootPath, rawRouteString);

                    if (Directory.Exists(filename))
                    {
                        returnDirContents(ctx, filename);
                    }
                    else if (File.Exists(filename))
                    {

                        returnFile(ctx, filename, this._configInfo.useLogging);
                    }
                    else
                    {

                        // Retries without the query string when the full name was not found.
                        // Example: "...\a.css?v=2" becomes "...\a.css", and that file is served if
                        // it exists.
                        int n = filename.IndexOf("?");
                        if (n > -1)
                        {
                            filename = filename.Substring(0, n);
                            if (File.Exists(filename))
                            {
                                returnFile(ctx, filename, this._configInfo.useLogging);
                                return;
                            }
                        }
                        return404(ctx);
                    }
                }
            }
            catch (Exception e)
            {
                string logString = String.Format("Error: {0} : {1}", e.Message,
                    (e.InnerException != null) ? e.InnerException.Message : string.Empty);
                
                if (_configInfo.useLogging)
                    log.Error(logString);

                Console.WriteLine(logString);

                // ctx is null when the failure happened before or inside EndGetContext; in that
                // case there is no response to send a status on.
                if (ctx != null)
                    return500(ctx);
            }
        }

        /// <summary>
        /// Writes an HTML list of subfolders, then files, with links relative to the root.
        /// </summary>
        private void returnDirContents(HttpListenerContext context, string dirPath)
        {
            if (_configInfo.useLogging)
                log.Info(String.Format("Return content of Directory {0}", dirPath));

            try
            {

                context.Response.ContentType = "text/html";
                context.Response.ContentEncoding = Encoding.UTF8;
                using (var sw = new StreamWriter(context.Response.OutputStream))
                {
                    sw.WriteLine("<html>");
                    sw.WriteLine("<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head>");
                    sw.WriteLine("<body><ul>");
                    foreach (var dir in Directory.GetDirectories(dirPath))
                    {
                        // The link is made by removing the root prefix and turning backslashes
                        // into slashes. Example: root "C:\site", folder "C:\site\img" gives href
                        // "/img".
                        string url = dir.Replace(this._configInfo.rootPath, "").Replace('\\', '/');
                        sw.WriteLine("<li>&lt;DIR&gt; <a href=\"" + url + "\">" + Path.GetFileName(dir) + "</a></li>");
                    }
                    foreach (var file in Directory.GetFiles(dirPath))
                    {
                        string url = file.Replace(this._configInfo.rootPath, "").Replace('\\', '/');
                        sw.WriteLine("<li><a href=\"" + url + "\">" + Path.GetFileName(file) + "</a></li>");
                    }
                    sw.WriteLine("</ul></body></html>");
                }
                context.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                // Errors here are logged but no error status is sent, unlike in returnFile.
                log.Error(ex.Message + ((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : string.Empty));
            }
        }

        /// <summary>
        /// Streams a file in bufferSize chunks, with a content type taken from the file extension.
        /// </summary>
        private static void returnFile(HttpListenerContext context, string filePath, bool useLogging = false)
        {
            if (useLogging)
                log.Info(String.Format("Return file from path {0}", filePath));

            try
            {
                context.Response.ContentType = WebFeaturesHelper.getcontentType(Path.GetExtension(filePath));
                
                var buffer = new byte[bufferSize];
                using (var fs = File.OpenRead(filePath))
                {
                    // The length is set before any body byte is written, so the response carries a
                    // Content-Length rather than being chunked.
                    context.Response.ContentLength64 = fs.Length;
                    int read;
                    
                    while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                        context.Response.OutputStream.Write(buffer, 0, read);
                }
                context.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message + ((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : string.Empty));
                // If writing had already begun, return500 cannot change the status and falls back
                // to aborting the connection.
                return500(context);
            }
        }

        private static void return404(HttpListenerContext context)
        {
            context.Response.StatusCode = 404;
            // Close sends the 404 status with an empty body and ends the response.
            context.Response.Close();
        }

        private static void return500(HttpListenerContext context)
        {
            try
            {
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
            catch (InvalidOperationException)
            {
                // The headers went out before the failure (or the response is closed): only the connection can be cut.
                context.Response.Abort();
            }
        }
    }
}
