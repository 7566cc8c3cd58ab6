/*
 * Relays an incoming HTTP request to the absolute URL that follows "Route=" in the caller's URL,
 * then passes the remote reply back. HandleRequest builds an outgoing request with the same
 * method. It copies the body and every header not on a fixed skip list. A successful reply is
 * copied with its headers, content type, charset and full body. On a WebException the caller
 * instead gets the remote status code, or 504 when no reply arrived, with a JSON body holding that
 * code and the error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using SeltaRix;
using SeltaRix.Extensions;
using SeltaRix.Utils;

namespace CyteLix
{
    public class ODataMirrorHandler : BaseSeltaRixHandler
    {
        #region constructors

        public ODataMirrorHandler(TELLANOServerConfigInfo serverInfo)
            : base(serverInfo)
        {
        }

        #endregion constructors

        #region methods

        public override void HandleRequest(System.Net.HttpListenerContext context)
        {
            // Parse query
            var fullRequested = context.Request.Url.ToString();
            var routeParameter = "Route=";
            // Without the marker the caller gets 400 and an empty body.
            if (fullRequested.IndexOf(routeParameter) < 0)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }
            var routeData = fullRequested.Substring(fullRequested.IndexOf(routeParameter) + routeParameter.Length,
                fullRequested.Length - fullRequested.IndexOf(routeParameter) - routeParameter.Length);

            // WebRequest.Create throws on a relative or malformed URL, and this call sits outside
            // the try below, so that failure does not produce the JSON error reply.
            var request = (HttpWebRequest) WebRequest.Create(routeData);
            request.Method = context.Request.HttpMethod;

            if (string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(context.Request.HttpMethod, "PUT", StringComparison.OrdinalIgnoreCase))
            {
                // POST and PUT bodies are always sent as Atom XML, whatever the client declared;
                // other methods pass the client's content type through.
                request.ContentType = "application/atom+xml";
            }
            else
            {
                request.ContentType = context.Request.ContentType;
            }

            if (GetIsLoggingUse())
                Console.Write(Environment.NewLine + "All client request headers: " +
                              string.Join(Environment.NewLine, context.Request.Headers.AllKeys));

            // List of prohibited headers that are not copied
            const string prohibitedHeaders =
                "Connection,Accept,Host,Referer,User-Agent,Content-Length,Content-Type,Keep-Alive,Date,Expect,If-Modified-Since,Range,Transfer-Encoding,Proxy-Connection";

            // The skip list holds headers that HttpWebRequest and HttpListenerResponse set through
            // properties or manage themselves, and Headers.Add rejects several of them on the
            // request side; matching ignores case.
            foreach (var headerKey in context.Request.Headers.AllKeys)
            {
                var prohibitedHeadersArr = prohibitedHeaders.Split(',');
                if (!prohibitedHeadersArr.Contains(headerKey, StringComparer.OrdinalIgnoreCase))
                    request.Headers.Add(headerKey, context.Request.Headers[headerKey]);
            }

            // The body is forwarded only when the client declared a length above zero.
            if (context.Request.ContentLength64 > 0)
                using (var requestWriter = request.GetRequestStream())
                {
                    context.Request.InputStream.CopyTo(requestWriter);
                }

            try
            {
                // GetResponse throws WebException for error statuses, timeouts and connection
                // failures, which sends control to the catch block.
                var response = (HttpWebResponse) request.GetResponse();
                var requestResponseStream = response.GetResponseStream();

                if (GetIsLoggingUse())
                    Console.Write(Environment.NewLine + "All server response headers: " +
                                  string.Join(Environment.NewLine, response.Headers.AllKeys));

                foreach (var headerKey in response.Headers.AllKeys)
                {
                    var prohibitedHeadersArr = prohibitedHeaders.Split(',');
                    if (!prohibitedHeadersArr.Contains(headerKey, StringComparer.OrdinalIgnoreCase))
                        context.Response.Headers.Add(headerKey, response.Headers[headerKey]);
                }

                context.Response.ContentType = response.ContentType;

                if (!string.IsNullOrEmpty(response.CharacterSet))
                {
                    context.Response.ContentEncoding = Encoding.GetEncoding(response.CharacterSet);
                }

                // The whole body is buffered so ContentLength64 can be set before the first write
                // to the output stream.
                var responseBytes = requestResponseStream.ReadFully();
                response.Close();
                context.Response.ContentLength64 = responseBytes.Length;
                context.Response.OutputStream.Write(responseBytes, 0, responseBytes.Length);
                context.Response.OutputStream.Close();
            } catch (WebException ex)
            {
                var errorResponse = (HttpWebResponse) ex.Response;
                // A 404 from the remote service yields 404; a timeout or DNS failure leaves
                // Response null and yields 504.
                var errorStatusCode = errorResponse != null ? (int) errorResponse.StatusCode : 504; //504 = timeout

                var errorText = ex.Message;

                if (errorResponse != null)
                {
                    using (var data = errorResponse.GetResponseStream())
                    {
                        var reader = new StreamReader(data, Encoding.UTF8);
                        // The remote error body follows the exception message on a new line and is
                        // decoded as UTF-8, whatever charset it declared.
                        errorText = errorText + Environment.NewLine + reader.ReadToEnd();
                    }
                }

                // Content type and status must be set before the first write, because the headers
                // go out with it.
                context.Response.ContentType = "application/json";
                context.Response.StatusCode = errorStatusCode;

                var jsonResponse = new JSONResponse
                {
                    Code = errorResponse != null ? (int) errorResponse.StatusCode : errorStatusCode,
                    Message = errorText
                };

                var responseString = new JavaScriptSerializer().Serialize(jsonResponse);

                // Disposing the writer flushes the JSON text into the output stream.
                using (var writer = new StreamWriter(context.Response.OutputStream))
                {
                    writer.Write(responseString);
                }

                context.Response.OutputStream.Close();
            }
        }
        #endregion methods

        /// <summary>
        /// JavaScriptSerializer writes the public properties, giving a body such as
        /// {"Code":504,"Message":"..."}.
        /// </summary>
        private class JSONResponse
        {
            public int Code
            {
                get;
                set;
            }

            public string Message
            {
                get;
                set;
            }
        }
    }
}
