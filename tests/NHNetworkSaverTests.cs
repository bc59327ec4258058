/*
 * Runs the real program once per test class in a fresh temporary folder holding per-user file
 * folders, then drives it over HTTP with basic credentials and over TCP with a paired client. The
 * fixture builds the folders, starts HTTP and TCP listeners on free ports and stops them
 * afterwards. The tests check access by credentials, listing, file and live serving, static files
 * and saving of a received stream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Connectivity;
using Connectivity.General;
using Connectivity.Model;
using NHhttpShare.Libs;
using NHhttpShare.Libs.http;
using NHNetworkSaver;
using NHNetworkSaver.Libs.Http;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
    /// <summary>
    /// The program started once, as Main starts it, in a new working folder
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so both ports are chosen before the
        /// program starts.
        /// </summary>
        public readonly int HttpPort = FreePort(), TcpPort = FreePort();
        private readonly TcpNetworkServer server;

        public ProgramFixture()
        {
            // Every relative path below, and the Files folder the program reads and writes,
            // resolves against this new folder.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
            Directory.CreateDirectory("Files/alice-secret");
            File.WriteAllText("Files/alice-secret/my notes.txt", "notes");
            File.WriteAllText("Files/alice-secret/a=b.txt", "a is b");
            File.WriteAllText("Files/alice-secret/song.mp3", "old song");
            // An empty file with the .live suffix marks its media file as still being received.
            File.WriteAllText("Files/alice-secret/song.mp3.live", "");
            File.WriteAllText("Files/alice-secret/show.mp4", "show");
            File.WriteAllText("Files/alice-secret/show.mp4.live", "");
            // The listing test still expects a Play-Live link for show.mp4, so that link must not
            // need a recent write time.
            File.SetLastWriteTime("Files/alice-secret/show.mp4", DateTime.Now.AddDays(-1));
            File.WriteAllText("hello.txt", "local file");
            server = Program.Start(HttpPort.ToString(), TcpPort);
            Assert.NotNull(server);
        }

        public void Dispose()
        {
            server.Stop();
            // Stops the HTTP listener through the same accessor the restart test uses to start it
            // again.
            HttpService.getClass().stopListen();
        }
    }

    public class NHNetworkSaverTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture program;
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Helpers.Timeout) };

        public NHNetworkSaverTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// Credentials are sent as Basic authentication of "name:password"; passing null sends
        /// none.
        /// </summary>
        private Task<HttpResponseMessage> Get(string path, string user = "alice:secret")
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{program.HttpPort}{path}");
            if (user != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
            return http.SendAsync(request);
        }

        [Fact]
        public async Task ListingShowsOnlyTheFolderOfTheCredentials()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/", "nobody:none")).StatusCode);
            // Starting the listener again on the running port must succeed thirty times in a row,
            // and requests without credentials must still be refused after each start.
            for (int restart = 0; restart < 30; restart++)
            {
                Assert.True(HttpService.getClass().startListen("", program.HttpPort.ToString(), new WebPages()));
                Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/", null)).StatusCode);
            }

            string listing = await (await Get("/")).Content.ReadAsStringAsync();
            // Only media with a .live marker gets a Play-Live link, the marker file itself stays
            // hidden, and my notes.txt must come before show.mp4.
            Assert.Contains("<a href='/ServeLive?path=show.mp4'>Play-Live</a>", listing);
            Assert.DoesNotContain("show.mp4.live", listing);
            Assert.True(listing.IndexOf("my notes.txt") < listing.IndexOf("show.mp4"));
            // An unknown page gives back the same listing as the root.
            Assert.Equal(listing, await (await Get("/NoSuchPage")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ServeFileGivesFilesOfTheFolderOnly()
        {
            string listing = await (await Get("/")).Content.ReadAsStringAsync();
            // The link is taken from the listing, so the test holds however the space in the name
            // is encoded.
            string link = Regex.Match(listing, "href='(/ServeFile[^']*)'>my notes.txt<").Groups[1].Value;
            Assert.Equal("notes", await (await Get(link)).Content.ReadAsStringAsync());
            Assert.Equal("a is b", await (await Get("/ServeFile?path=a=b.txt")).Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await Get("/ServeFile?path=missing.txt")).StatusCode);
            // A path that climbs out of the credential folder toward the working folder's
            // hello.txt must give 404, not that file.
            Assert.Equal(HttpStatusCode.NotFound, (await Get("/ServeFile?path=..%2F..%2Fhello.txt")).StatusCode);
        }

        [Fact]
        public async Task ServeLiveStreamsAMediaFileWhileItIsReceived()
        {
            Assert.Equal(HttpStatusCode.NotFound, (await Get("/ServeLive?path=my%20notes.txt")).StatusCode);
            string player = await (await Get("/ServeLive?path=song.mp3")).Content.ReadAsStringAsync();
            string source = Regex.Match(player, "src=\"([^\"]*)\"").Groups[1].Value;

            // The request is started first, and the pause lets it be in flight before the file
            // grows; deleting the marker must end the stream with both old and new content.
            Task<HttpResponseMessage> live = Get(source);
            Thread.Sleep(700);
            File.AppendAllText("Files/alice-secret/song.mp3", ", new part");
            File.Delete("Files/alice-secret/song.mp3.live");
            Assert.Equal("old song, new part", await (await live).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task StaticFilesComeFromTheWorkingFolderOrTheProgram()
        {
            Assert.Equal("local file", await (await Get("/hello.txt")).Content.ReadAsStringAsync());
            MemoryStream icon = new MemoryStream();
            // With no favicon.ico in the working folder, the icon must match the copy stored with
            // the program.
            AssemblyAccess.getFile("favicon.ico").CopyTo(icon);
            Assert.Equal(icon.ToArray(), await (await Get("/favicon.ico")).Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task ProgramSavesAPairedClientsStreamWithALiveMarker()
        {
            TcpNetworkClient client = new TcpNetworkClient(Detail(program.TcpPort, ConnectionType.Tcp), null);
            Assert.True(await client.Connect(Pair("bob", "pw")));
            byte[] data = new byte[200 * 1024];
            new Random(3).NextBytes(data);
            // The expected folder joins name and password with a hyphen, as alice:secret maps to
            // alice-secret.
            MarkerWatchingStream stream = new MarkerWatchingStream(data, "Files/bob-pw/sent.bin.live");

            // The reply's Done header must be true once the whole stream is sent.
            Assert.True((await client.SendStream(stream, Path.GetFullPath("sent.bin"), 11, false, new CancellationTokenSource())).ReadBool(MessageHeader.Done));
            Assert.True(stream.MarkerSeen);
            // The marker must vanish after saving finishes; waiting allows for that happening
            // after the reply.
            WaitUntil(() => !File.Exists("Files/bob-pw/sent.bin.live"));
            Assert.Equal(data, File.ReadAllBytes("Files/bob-pw/sent.bin"));
            Assert.Contains("sent.bin", await (await Get("/", "bob:pw")).Content.ReadAsStringAsync());
            client.CloseConnection();
        }

        /// <summary>
        /// Notes whether the marker is there while the sender reads the data
        /// </summary>
        private class MarkerWatchingStream : MemoryStream
        {
            private readonly string marker;

            public MarkerWatchingStream(byte[] data, string marker) : base(data)
            {
                this.marker = marker;
            }

            public bool MarkerSeen { get; private set; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Checking before every read, and or-ing the result, records whether the marker
                // ever existed during the transfer.
                MarkerSeen |= File.Exists(marker);
                return base.Read(buffer, offset, count);
            }
        }
    }
}
