/*
 * Serves each user's shared folder over HTTP: it lists the files, sends single files for download
 * or viewing, and offers an in-page audio/video player that streams from a second endpoint. Every
 * public handler first finds the user's folder from the basic-auth name and password, then stops
 * if that fails. ServeFile and livefile decode the query path and pass it through GetPathInFolder
 * before opening anything, so only files under that folder are read. The listing links to
 * ServeFile, and shows a Play-Live link to ServeLive when a file has a matching ".live" marker
 * file.
 */
using NHhttpShare.Libs.http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using NHNetworkSaver;
using System.IO;

namespace NHNetworkSaver.Libs.Http
{
    public class WebPages : ViewReturn
    {
        /// <summary>
        /// Maps a power of 1024 to its unit suffix for getSize; the keys run from 0 to 4.
        /// </summary>
        private Dictionary<int, string> dictionary;

        public WebPages() 
        { 
            dictionary = new Dictionary<int, string>()
            {
                {0,"B" },{1,"KB" },{2,"MB" },{3,"GB" },{4,"TB" },
            };
        }
        /// <summary>
        /// The folder name joins the identity's name and password, so a wrong password finds no
        /// folder. On null, Unauthorized has already been called on the response, and callers must
        /// write nothing more.
        /// </summary>
        private string GetUserFolder(HttpListenerContext ctx, HttpListenerBasicIdentity identity)
        {
            string path_dir = $"Files/{identity.Name}-{identity.Password}";

            // 检查目本文件夹
            if (Directory.Exists(path_dir) == false)
            {
                Unauthorized(ctx.Response);
                return null;
            }
            return path_dir;
        }
        private static string GetPathInFolder(string path_dir, string relative)
        {
            // The trailing separator keeps a sibling folder such as "u-p2" from passing the prefix
            // test for "u-p".
            string baseFull = Path.GetFullPath(path_dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full;
            try
            {
                full = Path.GetFullPath(Path.Combine(baseFull, relative));
            }
            catch
            {
                // Paths that Combine or GetFullPath reject are treated as outside the folder.
                return null;
            }
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        /// <summary>
        /// Lists only the top level of the user's folder, because getLink builds each link from the
        /// bare file name.
        /// </summary>
        public void Default(HttpListenerContext ctx, HttpListenerBasicIdentity identity)
        {
            string path_dir = GetUserFolder(ctx, identity);
            if (path_dir != null)
            {
                Folders(ctx, path_dir, identity.Name);// 显示文件夹
            }
        }
        #region 下载文件和播放文件
        public void ServeFile(HttpListenerContext ctx, HttpListenerBasicIdentity identity, string path)
        {
            string path_dir;
            if (string.IsNullOrEmpty(path) || (path_dir = GetUserFolder(ctx, identity)) == null)
            {
                NotFound(ctx.Response);
                return;
            }
            try
            {
                // If decoding fails, the raw value is kept and still goes through the folder check
                // below.
                path = Uri.UnescapeDataString(path);
            }
            catch { }
            path = GetPathInFolder(path_dir, path);// Files\test6-123456/test
            if (path == null)
            {
                NotFound(ctx.Response);
                return;
            }

            // FileShare.ReadWrite lets a file that another process is still writing be read at the
            // same time.
            FileStream fileRead = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            string name = Path.GetFileName(path);// test

            string mime = MimeType.Get(Path.GetExtension(path));//.mp4


            // HTML files are rendered through View, and every other type is sent as a named file
            // with its MIME type.
            if (mime == "text/html")
                View(fileRead, ctx.Response);
            else
                File(fileRead, name, mime, ctx);

        }
        #endregion
        #region 播放文件（同时播放与保存下载）

        public void ServeLive(HttpListenerContext ctx, HttpListenerBasicIdentity identity, string path)
        {
            string path_dir;
            if (string.IsNullOrEmpty(path) || (path_dir = GetUserFolder(ctx, identity)) == null)
            {
                NotFound(ctx.Response);
                return;
            }
            try
            {
                path = Uri.UnescapeDataString(path);
            }
            catch { }
            var relative_path = path;
            // This joined path is used only to get the extension; the real folder check happens in
            // livefile when the stream is requested.
            path = $"{path_dir}/{path}";// Files\test6-123456/test
            string mime = MimeType.Get(Path.GetExtension(path));//.mp4

            bool isMedia = mime.StartsWith("audio") || mime.StartsWith("video");

            if (isMedia)
            {
                string player;
               if(mime.StartsWith("audio"))
                {
                    // The player's source points back to livefile with the path re-escaped, and
                    // the source type is fixed per media kind whatever the file's real format.
                    player = $"<audio id=\"player\" autoplay controls><source src=\"/livefile?path={Uri.EscapeDataString(relative_path)}\" type=\"audio/mp3\"></audio>";
                }
                else
                {
                    player = $"<video id=\"player\" autoplay controls><source src=\"/livefile?path={Uri.EscapeDataString(relative_path)}\" type=\"video/mp4\"></video>";
                }
                View(player, ctx.Response);
                return;
            }
            NotFound(ctx.Response);
        }
        /// <summary>
        /// Backs the player's source URL. It sends only audio or video files, checked by extension,
        /// and it passes the extra true argument to File that ServeFile does not pass.
        /// </summary>
        public void livefile(HttpListenerContext ctx, HttpListenerBasicIdentity identity, string path)
        {
            string path_dir;
            if (string.IsNullOrEmpty(path) || (path_dir = GetUserFolder(ctx, identity)) == null)
            {
                NotFound(ctx.Response);
                return;
            }
            try
            {
                path = Uri.UnescapeDataString(path);
            }
            catch { }
            var relative_path = path;
            path = $"{path_dir}/{path}";// Files\test6-123456/test
            string mime = MimeType.Get(Path.GetExtension(path));//.mp4

            bool isMedia = mime.StartsWith("audio") || mime.StartsWith("video");
            if (isMedia)
            {
                path = GetPathInFolder(path_dir, relative_path);
                if (path == null)
                {
                    NotFound(ctx.Response);
                    return;
                }
                FileStream fileRead = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                File(fileRead, relative_path, mime, ctx, true);
                return;
            }
            NotFound(ctx.Response);
        }
        #endregion
        private void Folders(HttpListenerContext ctx, string path, string name)
        {
            // A trailing backslash is added before DirectoryInfo reads the folder; GetFiles lists
            // only the files directly in it, newest first.
            if (path.EndsWith("\\") == false)
                path += "\\";

            var files = new DirectoryInfo(path).GetFiles().OrderByDescending(m => m.LastWriteTime).ToList();

            var body_content = $"<br>{getLink(files, path, "", true)}";

            body_content = $"<div style=\"text-align:left\">{body_content}</div>";

            body_content = makeDetailLink($"Login as: {name}", body_content);

            var html = makeHTML($"Shared files: {name}", "Shared folders and files",
                body_content);

            View(html, ctx.Response);
        }

        #region 为文件添加连接
        private string getLink(List<FileInfo> paths, string dirPath, string href, bool isFile, bool isFirst = false)
        {
            // ".live" files only mark a file as playable live, so they are hidden from the
            // listing.
            paths = paths.Where(item => item.Name.EndsWith(".live") == false)
                .ToList();
            string file_type = isFile ? "&#128240;" : "&#128193;";
            string body_content = "<table>";
            if (paths.Count == 0)
                body_content = "<p>There is nothing here!</p>";
            else
                foreach (var item in paths)
                {
                    body_content += "<tr>";
                    string href_link = "/ServeFile?path=" + Uri.EscapeDataString(item.Name);

                    string link = $"{file_type}<a href='@href'>@name</a>"
                                    .Replace("@href", href_link).Replace("@name", item.Name ?? "");
                    // Each row shows an optional Play-Live link, then the size, then the last
                    // write time.
                    body_content += $"<td>{link}</td><td style=\"text-align:right\">{LiveLink(item.FullName,item.Name)}{getSize(item.Length)}-{item.LastWriteTime.ToString("yyyy /MM/dd-HH:mm:ss")}</td>";
                    body_content += "</tr>";
                }
            body_content += $"</table>";
            return body_content;
        }
        /// <summary>
        /// Returns a link only when a file named "&lt;path&gt;.live" exists and the original
        /// extension maps to an audio or video type. The MIME type is taken before ".live" is
        /// appended.
        /// </summary>
        private string LiveLink(string path,string href)
        {
            string mime = MimeType.Get(Path.GetExtension(path));//.mp4
            path +=".live";
            bool isMedia = mime.StartsWith("audio") || mime.StartsWith("video");
            return System.IO.File.Exists(path) && isMedia ? $"<a href='/ServeLive?path={Uri.EscapeDataString(href)}'>Play-Live</a>-" : "";
            

        }
        /// <summary>
        /// 转换文件大小
        /// </summary>
        /// <param name="num">字节</param>
        /// <returns></returns>
        private string getSize(long num)
        {
            // Divides by 1024 until the value is no more than 1024, counting the steps in n. For
            // example, 1,572,864 bytes becomes 1536 (n=1) and then 1.5 (n=2), giving "1.50MB".
            // Exactly 1024 bytes stays "1024.00B" because the test is strict.
            int n = 0;
            double size = num;
            while (size > 1024)
            {
                n++;
                size = size / 1024;
                if (n > 4)
                {
                    break;
                }
            }
            return $"{size:0.00}{dictionary[n]}";
        }
        #endregion
    } 
}
