/*
 * Maps a file extension, dot included, to the content type sent with a file, and falls back to a
 * generic type for anything unknown.
 */
using System;
using System.Collections.Generic;

namespace NHhttpShare.Libs.http
{
    public static class MimeType
    {
        /// <summary>
        /// OrdinalIgnoreCase makes ".MP4" and ".mp4" both give video/mp4.
        /// </summary>
        private static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".txt", "text/plain" }, { ".css", "text/css" },
            { ".js", "application/javascript" }, { ".json", "application/json" }, { ".pdf", "application/pdf" }, { ".zip", "application/zip" },
            { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".ogg", "audio/ogg" }, { ".m4a", "audio/mp4" },
            { ".mp4", "video/mp4" }, { ".webm", "video/webm" }, { ".mkv", "video/x-matroska" }, { ".avi", "video/x-msvideo" },
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" },
        };

        /// <summary>
        /// The type for an extension such as ".mp4"
        /// </summary>
        public static string Get(string extension)
        {
            // Null, an extension without its dot such as "mp4", or one not in the table gives
            // application/octet-stream.
            return extension != null && types.TryGetValue(extension, out string type) ? type : "application/octet-stream";
        }
    }
}
