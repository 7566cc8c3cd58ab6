/*
 * Hosts an OData HTTP server as a Windows service. OnStart reads the "odata" configuration
 * section, checks that the port is free, builds a request handler for the root path prefix, and
 * gets a listener from ServerFactory with OnGetContext as its callback. Each callback asks for the
 * next request before finishing the current one, answers "/sitemap" URLs with 404, and passes the
 * rest to the handler. Errors go to the Application event log, and OnStop clears the listener and
 * handler references.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using ODataServer.HttpLevel;
using ODataServer.HttpLevel.Configuration;
using ODataServer.HttpLevel.SystemWrappers.HttpListener;
using ODataServer.SystemNet;
using ODataServer.Utils;

namespace ODataServer.WindowsService
{
    public class ODataServerService : ServiceBase
    {
        private EventLog eventLog1;
        private HttpListener listener;
        private ODataHttpRequestHandler _handler;
        private IContainer components;

        public ODataServerService()
        {
            InitializeComponent();
            InitializeEventLog();
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            //
            // ODataServerService
            //
            this.ServiceName = "ODataSampleService";
        }

        /// <summary>
        /// Built in the constructor so that OnStart, OnStop and every request callback can write
        /// entries before and after startup.
        /// </summary>
        private void InitializeEventLog()
        {
            eventLog1 = new EventLog();
            eventLog1.Source = "ODataSample";
            eventLog1.Log = "Application";
        }

        protected override void OnStart(string[] args)
        {
            eventLog1.WriteEntry("ODataServer starting", EventLogEntryType.Information);

            try
            {
                var odataSection = (RWADODataSettingsSection)ConfigurationManager.GetSection("odata");
                if (!NetworkHelper.IsPortAvailable(odataSection.CommonSettings.Port))
                {
                    throw new Exception(String.Format("Port {0} is in use. Please close this port before running the service", odataSection.CommonSettings.Port));
                }
                string url = String.Format("http://+:{0}/", odataSection.CommonSettings.Port);

                var factory = new ODataHTTPRequestHandlerFactory();

                // Only RootServiceHost appears in the result, so a value of "odata" gives the
                // prefix "/odata/".
                string urlPrefix = string.Format("/{0}/", odataSection.CommonSettings.RootServiceHost, odataSection.CommonSettings.Port);
                _handler = factory.GetODataHTTPRequestHandler(urlPrefix);

                // _handler is assigned above so that it exists when OnGetContext forwards
                // requests.
                listener = ServerFactory.GetConfiguredListener(url, OnGetContext);

                string message = string.Format("Strating for root url: {1}{0}Listening for prefixes: {2}", Environment.NewLine, "http://localhost/", String.Format("http://+:{0}/", odataSection.CommonSettings.Port));
                eventLog1.WriteEntry(message, EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so the service manager reports that the
                // service failed to start when the port check or listener setup failed.
                HandleException(ex);
                throw;
            }

        }

        protected override void OnStop()
        {
            eventLog1.WriteEntry("ODataServer stopped", EventLogEntryType.Information);
            this.listener = null;
            _handler = null;
        }

        private void OnGetContext(IAsyncResult o)
        {
            try
            {
                // resubscribe for new request
                listener.BeginGetContext(OnGetContext, null);
                // If this throws, the catch block logs it, and the BeginGetContext call already
                // made keeps the listener accepting requests.
                HttpListenerContext context = listener.EndGetContext(o);
                // Requests whose URL contains "/sitemap" anywhere, including in the query string,
                // get no call to the handler: they are answered 404.
                if (context.Request.Url.ToString().Contains("/sitemap"))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }

                // The wrapper lets the handler work with its own context type instead of the raw
                // HttpListenerContext.
                this._handler.HandleODataRequest(new HttpListenerContextWrapper(context));
            }
            catch (Exception exception)
            {
                // The error is not rethrown, so one failed request only produces a log entry.
                HandleException(exception);
            }
        }

        private void HandleException(Exception ex)
        {
            // Only the message is logged, with no stack trace or inner exception.
            string message = string.Format("ODataServer Exception: {0}{1}", ex.Message, Environment.NewLine);
            eventLog1.WriteEntry(message, EventLogEntryType.Error);
        }

        protected override void Dispose(bool disposing)
        {
            // The components are disposed only on an explicit Dispose call, not from a finalizer.
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
