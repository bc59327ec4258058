/*
 * Runs an HTTP share beside a TCP server that saves each stream its paired clients send into a
 * folder named from the pair's name and password. A marker file exists while a file is being
 * received.
 */
using System;
using System.IO;
using System.Threading;
using Connectivity;
using Connectivity.General;
using Connectivity.Model;
using NHhttpShare.Libs.http;
using NHNetworkSaver.Libs.Http;

namespace NHNetworkSaver
{
    public class Program
    {
        /// <summary>
        /// NHNetworkSaver [httpPort] [tcpPort], run in the folder that holds Files/
        /// </summary>
        public static void Main(string[] args)
        {
            string httpPort = args.Length > 0 ? args[0] : "8080";
            int tcpPort = args.Length > 1 ? int.Parse(args[1]) : 8081;
            if (Start(httpPort, tcpPort) == null)
            {
                Console.WriteLine($"Could not listen on HTTP port {httpPort} and TCP port {tcpPort}");
                Environment.Exit(1);
            }
            Console.WriteLine($"HTTP share on http://localhost:{httpPort}/, TCP server on port {tcpPort}, files in {Path.GetFullPath("Files")}. Ctrl+C stops.");
            // The servers run on background tasks, so the main thread sleeps to keep the process
            // alive.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts the HTTP share and the TCP server whose clients' streams are saved in Files/name-password
        /// </summary>
        public static TcpNetworkServer Start(string httpPort, int tcpPort)
        {
            if (!HttpService.getClass().startListen("", httpPort, new WebPages()))
                return null;
            TcpNetworkServer server = new TcpNetworkServer(new ConnectionDetail { Port = tcpPort, Timeout = 10000, ConnectionType = ConnectionType.Server }, null);
            server.OnGetNew += (tcpServer, client) => client.OnRequest += SaveStream;
            return server.Start() ? server : null;
        }

        private static void SaveStream(IClient client, IMessageForm request)
        {
            string folder = $"Files/{client.PairDetail.Read(MessageHeader.Name)}-{client.PairDetail.Read(MessageHeader.Password)}";
            Directory.CreateDirectory(folder);
            // The marker is the last part of the sent name plus .live, so "a/b.mp4" gives
            // b.mp4.live. With no name it is file.live.
            string liveMarker = Path.Combine(folder, Path.GetFileName(request.Read(MessageHeader.FileName) as string ?? "file") + ".live");
            // File.Create returns an open stream, which is disposed at once so the marker does not
            // stay locked.
            File.Create(liveMarker).Dispose();
            // ContinueWith runs whether the download ends, fails or is cancelled, so the marker is
            // removed in every case.
            client.DownloadStream(request, folder, new CancellationTokenSource()).ContinueWith(download => File.Delete(liveMarker));
        }
    }
}
