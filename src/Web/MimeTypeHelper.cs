using System.Collections.Generic;

namespace elnoTo.Web
{
    /// <summary>The MIME type the web server sends for a file extension.</summary>
    internal static class MimeTypeHelper
    {
        /// <summary>
        /// Keys are lower-case and have no dot; GetMimeType normalises the extension to that form
        /// before the lookup.
        /// </summary>
        private static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            { "jpg", "image/jpeg" },
            { "jpeg", "image/jpeg" },
            { "png", "image/png" },
            { "gif", "image/gif" },
            { "bmp", "image/bmp" },
            { "mp3", "audio/mpeg" },
            { "m4a", "audio/mp4" },
            { "aac", "audio/aac" },
            { "wav", "audio/wav" },
            { "mp4", "video/mp4" },
            { "m4v", "video/x-m4v" },
            { "mov", "video/quicktime" },
            { "mpg", "video/mpeg" },
            { "mpeg", "video/mpeg" },
            { "xml", "text/xml" },
            { "txt", "text/plain" },
            { "htm", "text/html" },
            { "html", "text/html" },
            { "css", "text/css" },
            { "js", "application/javascript" },
            { "json", "application/json" }
        };

        /// <summary>The type for an extension ("jpg" or ".jpg"); application/octet-stream when unknown.</summary>
        public static string GetMimeType(string extension)
        {
            string type;
            // ".JPG" becomes "jpg" and gives image/jpeg. Null or unknown extensions give
            // application/octet-stream.
            if (extension != null && types.TryGetValue(extension.TrimStart('.').ToLowerInvariant(), out type))
                return type;
            return "application/octet-stream";
        }
    }
}
