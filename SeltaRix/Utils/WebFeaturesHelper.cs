/*
 * Turns raw request URLs into root-relative paths and file extensions into MIME types, falling
 * back to application/octet-stream for unknown extensions.
 */
using System;
using System.Collections.Generic;

namespace SeltaRix.Utils
{
    public static class WebFeaturesHelper
    {
        /// <summary>
        /// The keys are case-insensitive, so "PNG" finds image/png.
        /// </summary>
        private static readonly Dictionary<string, string> contentTypes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "html", "text/html" }, { "htm", "text/html" }, { "css", "text/css" },
                { "js", "application/javascript" }, { "json", "application/json" }, { "xml", "text/xml" },
                { "txt", "text/plain" }, { "png", "image/png" }, { "jpg", "image/jpeg" },
                { "jpeg", "image/jpeg" }, { "gif", "image/gif" }, { "svg", "image/svg+xml" },
                { "ico", "image/x-icon" }, { "pdf", "application/pdf" }
            };

        /// <summary>
        /// Turns a request's raw URL into the path under the server's root: the leading '/' dropped and
        /// '%' escapes decoded. The query stays.
        /// </summary>
        public static string tuneUrl(string rawUrl)
        {
            // TrimStart drops every leading slash, e.g. "/sub%20dir/a.html" becomes "sub
            // dir/a.html".
            return Uri.UnescapeDataString(rawUrl.TrimStart('/'));
        }

        public static string getcontentType(string extension)
        {
            string contentType;
            // Leading dots are trimmed, so ".png" and "png" match alike, and a null extension
            // throws.
            return contentTypes.TryGetValue(extension.TrimStart('.'), out contentType)
                ? contentType
                : "application/octet-stream";
        }
    }
}
