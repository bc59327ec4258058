/*
 * Writes HTTP answers onto a response: status-only replies, HTML pages and files. Every body goes
 * through Send. Send copies the stream in 80 KB reads, closes the response when done or aborts it
 * on error, and always disposes the stream. Callers therefore hand the stream over and must not
 * use it afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace NHhttpShare.Libs.http
{
    /// <summary>
    /// Answers to a request; each closes the response
    /// </summary>
    public class ViewReturn
    {
        public static void Unauthorized(HttpListenerResponse response)
        {
            response.StatusCode = (int)HttpStatusCode.Unauthorized;
            // The Basic challenge makes a browser ask the user for a name and password and then
            // repeat the request.
            response.AddHeader("WWW-Authenticate", "Basic realm=\"NHNetworkSaver\"");
            response.Close();
        }

        public static void NotFound(HttpListenerResponse response)
        {
            response.StatusCode = (int)HttpStatusCode.NotFound;
            response.Close();
        }

        public static void View(Stream stream, HttpListenerResponse response, HttpStatusCode status = HttpStatusCode.OK)
        {
            response.StatusCode = (int)status;
            response.ContentType = "text/html; charset=utf-8";
            Send(stream, response, null);
        }

        public static void View(string html, HttpListenerResponse response, HttpStatusCode status = HttpStatusCode.OK)
        {
            View(new MemoryStream(Encoding.UTF8.GetBytes(html)), response, status);
        }

        /// <summary>
        /// live: sent chunked, and after its end it waits for more while the marker file.live exists
        /// </summary>
        public static void File(Stream stream, string name, string mime, HttpListenerContext context, bool live = false)
        {
            context.Response.ContentType = mime;
            // filename* carries the name as percent-encoded UTF-8, so non-ASCII names survive.
            // inline asks the browser to show the file rather than save it.
            context.Response.AddHeader("Content-Disposition", "inline; filename*=UTF-8''" + Uri.EscapeDataString(name));
            Send(stream, context.Response, live ? (stream as FileStream)?.Name + ".live" : null);
        }

        public static string makeHTML(string title, string head, string body)
        {
            return htmlConst.htmlForm.Replace("@title", title).Replace("@head", head).Replace("@body", body);
        }

        public static string makeDetailLink(string detail, string link)
        {
            return htmlConst.detailLink.Replace("@detail", detail).Replace("@link", link);
        }

        private static void Send(Stream stream, HttpListenerResponse response, string liveMarker)
        {
            try
            {
                if (liveMarker == null)
                    response.ContentLength64 = stream.Length - stream.Position;
                else
                    response.SendChunked = true;
                byte[] buffer = new byte[81920];
                while (true)
                {
                    // The marker is checked before the read. If the download finishes and deletes
                    // the marker between the two, this read still sees the last bytes. The loop
                    // ends only on a zero-byte read taken after the marker was gone.
                    bool receiving = liveMarker != null && System.IO.File.Exists(liveMarker);
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read > 0)
                        response.OutputStream.Write(buffer, 0, read);
                    else if (receiving)
                        Thread.Sleep(500);
                    else
                        break;
                }
                response.Close();
            }
            catch
            {
                response.Abort(); // The browser went away
            }
            finally
            {
                stream.Dispose();
            }
        }
    }
}
