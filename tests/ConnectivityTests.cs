/*
 * Tests the Connectivity library end to end on the loopback interface. Encryption and form reading
 * are tested alone. The TCP tests cover pairing, exchanging messages, saving and resuming a
 * streamed file, and refused or cancelled transfers, and a final test covers two UDP peers. Each
 * test gets its own server, client and temporary folder, and Dispose stops the server and deletes
 * the folder. Events fire on reader threads, so results of server-side handlers are waited for
 * with WaitUntil rather than checked at once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using Connectivity;
using Connectivity.General;
using Connectivity.Model;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
    public class ConnectivityTests : IDisposable
    {
        private readonly TcpNetworkServer server;
        private readonly TcpNetworkClient client;
        /// <summary>
        /// A fresh folder under the temp path. xUnit builds a new instance for each test, so tests
        /// never share it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ConnectivityTests()
        {
            Directory.CreateDirectory(folder);
            int port = FreePort();
            // Both ends use a null password, so messages travel unencrypted.
            server = new TcpNetworkServer(new ConnectionDetail { Port = port, Timeout = Helpers.Timeout, ConnectionType = ConnectionType.Server }, null);
            client = new TcpNetworkClient(Detail(port, ConnectionType.Tcp), null);
        }

        public void Dispose()
        {
            // Closes any server-side clients still open; a test that already stopped the server
            // just gets false here.
            server.Stop();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void EncryptedMessageReadsOnlyWithItsPassword()
        {
            IMessageForm form = new MessageForm { MessageType = MessageType.TextMessage };
            form.Add(MessageHeader.Message, "hello");
            EncryptMessage encrypted = ByteEncryption.EncryptMessage(form, "secret");

            IMessageForm read = ByteEncryption.DecryptMessage(encrypted, "secret");
            Assert.Equal(MessageType.TextMessage, read.MessageType);
            Assert.Equal("hello", read.Read(MessageHeader.Message));
            // A wrong password fails while decrypting or deserializing. A null password hands the
            // IV and ciphertext straight to the deserializer, which also fails.
            Assert.ThrowsAny<Exception>(() => ByteEncryption.DecryptMessage(encrypted, "other"));
            Assert.ThrowsAny<Exception>(() => ByteEncryption.DecryptMessage(encrypted, null));
            Assert.Equal("hello", ByteEncryption.DecryptMessage(ByteEncryption.EncryptMessage(form, null), null).Read(MessageHeader.Message));
        }

        [Fact]
        public void MessageFormReadRules()
        {
            IMessageForm form = new MessageForm();
            form.Add(MessageHeader.Id, 1);
            form.Add(MessageHeader.Id, 2);
            Assert.Equal(2, form.ReadInt(MessageHeader.Id));
            Assert.Equal(2L, form.ReadLong(MessageHeader.Id));
            Assert.Null(form.Read(MessageHeader.Text));
            // Headers that were never added read as null, 0 and false.
            Assert.Equal(0, form.ReadInt(MessageHeader.Port));
            Assert.Equal(0L, form.ReadLong(MessageHeader.Length));
            Assert.False(form.ReadBool(MessageHeader.Done));
            form.Remove(MessageHeader.Id);
            Assert.Empty(form.Messages);
        }

        [Fact]
        public async Task ServerPairsAnswersAndDropsAClient()
        {
            string pairedName = null;
            int newMessages = 0;
            server.OnGetNew += (tcpServer, serverClient) =>
            {
                // Handlers are attached inside OnGetNew, before the server starts this client's
                // reading, so the pair message is not missed.
                serverClient.OnPair += (sender, pair) => pairedName = pair.Read(MessageHeader.Name) as string;
                serverClient.OnGetNew += (sender, message) =>
                {
                    newMessages++;
                    sender.Send("re: " + message.Read(MessageHeader.Message), message.ReadInt(MessageHeader.Id), true);
                };
            };
            Assert.True(server.Start());
            Assert.True(server.IsListening);

            Assert.True(await client.Connect(Pair("alice", "secret")));
            Assert.True(client.IsConnected);
            WaitUntil(() => pairedName == "alice");
            Assert.Equal(1, server.ClientCount);
            IClient paired = server.GetClient(c => c.PairDetail != null).Single();
            Assert.Same(paired, server.GetClient("127.0.0.1", paired.ClientDetail.Port));

            Assert.Equal("re: hi", (await client.Send("hi", 0, false)).Read(MessageHeader.Message));
            IMessageForm answer = await client.Send(new MessageForm { MessageType = MessageType.CheckConnection }, false, false);
            Assert.Equal(MessageType.CheckConnection, answer.MessageType);
            // Only the text message reached OnGetNew; the CheckConnection exchange did not raise
            // it.
            Assert.Equal(1, newMessages);

            bool disconnected = false;
            client.OnDisconnect += sender => disconnected = true;
            Assert.True(client.CloseConnection());
            // OnDisconnect has already fired by the time CloseConnection returns.
            Assert.True(disconnected);
            // The server side notices the closed stream on its reader thread and then removes the
            // client from the list.
            WaitUntil(() => server.ClientCount == 0);
            Assert.True(server.Stop());
            Assert.False(server.IsListening);
        }

        [Fact]
        public async Task StreamIsSavedAndResumed()
        {
            // 300 KB of seeded random bytes, so every run sends the same content.
            byte[] data = new byte[300 * 1024];
            new Random(1).NextBytes(data);
            string source = Path.Combine(folder, "source.bin");
            File.WriteAllBytes(source, data);
            string saveFolder = Directory.CreateDirectory(Path.Combine(folder, "saved")).FullName;
            int downloads = 0;
            server.OnGetNew += (tcpServer, serverClient) => serverClient.OnRequest += async (sender, request) =>
            {
                await sender.DownloadStream(request, saveFolder, new CancellationTokenSource());
                downloads++;
            };
            int updates = 0;
            client.OnTransferUpdate += (sender, message, speed, percentage, isSending) => updates++;
            server.Start();
            Assert.True(await client.Connect(Pair("bob", "pw")));

            string saved = Path.Combine(saveFolder, "copy.bin");
            for (int round = 1; round <= 2; round++)
            {
                // Round 1 starts from an empty saved file. Round 2 leaves the first third (102400
                // bytes) in place, and the saved file must still end up equal to the source.
                File.WriteAllBytes(saved, data.Take(round == 1 ? 0 : data.Length / 3).ToArray());
                using (FileStream stream = File.OpenRead(source))
                {
                    IMessageForm result = await client.SendStream(stream, "copy.bin", 7, false, new CancellationTokenSource());
                    Assert.True(result.ReadBool(MessageHeader.Done));
                    Assert.False(result.ReadBool(MessageHeader.Cancel));
                }
                // downloads goes up only after DownloadStream completes on the server side.
                WaitUntil(() => downloads == round);
                Assert.Equal(data, File.ReadAllBytes(saved));
            }
            WaitUntil(() => updates > 0);
        }

        [Fact]
        public async Task TransfersThatCannotGoOnAreCancelled()
        {
            // The test expects a connection to an unused port to give false.
            Assert.False(await new TcpNetworkClient(Detail(FreePort(), ConnectionType.Tcp), null).Connect(Pair("bob", "pw")));

            IMessageForm downloaded = null;
            server.OnGetNew += (tcpServer, serverClient) => serverClient.OnRequest += async (sender, request) =>
            {
                CancellationTokenSource cancellation = new CancellationTokenSource();
                if (request.Read(MessageHeader.FileName) as string == "refused")
                    cancellation.Cancel();
                downloaded = await sender.DownloadStream(request, folder, cancellation);
            };
            server.Start();
            Assert.True(await client.Connect(Pair("bob", "pw")));

            IMessageForm notStream = new MessageForm { MessageType = MessageType.Request };
            notStream.Add(MessageHeader.RequestType, "Text");
            // The test expects a request whose RequestType is Text to be answered with
            // MessageType.Cancel.
            Assert.Equal(MessageType.Cancel, (await client.Send(notStream, false, false)).MessageType);

            CancellationTokenSource cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            using (MemoryStream stream = new MemoryStream(new byte[10000]))
            {
                // For "refused", the server cancels its token before downloading, and the sender
                // gets a Cancel message back. A token cancelled on the sending side instead
                // returns a form with Cancel set.
                Assert.Equal(MessageType.Cancel, (await client.SendStream(stream, "refused", 8, false, new CancellationTokenSource())).MessageType);
                Assert.True((await client.SendStream(stream, "stopped", 9, false, cancelled)).ReadBool(MessageHeader.Cancel));
            }
            // Either server-side download ends with Cancel set, and that is all this waits for.
            WaitUntil(() => downloaded != null && downloaded.ReadBool(MessageHeader.Cancel));
        }

        [Fact]
        public async Task UdpPeersPairAnswerAndSendAFile()
        {
            int firstPort = FreePort(), secondPort = FreePort();
            // Each peer binds its own port and sends to the other's.
            UdpNetworkClient first = new UdpNetworkClient(Detail(secondPort, ConnectionType.Udp), firstPort, null);
            UdpNetworkClient second = new UdpNetworkClient(Detail(firstPort, ConnectionType.Udp), secondPort, null);
            System.Net.IPEndPoint sender = null;
            byte[] data = new byte[23 * 1024];
            new Random(2).NextBytes(data);
            second.OnGetNew += (peer, message) =>
            {
                sender = peer.ReadClientSocket(message);
                peer.Send("re: " + message.Read(MessageHeader.Message), message.ReadInt(MessageHeader.Id), true);
            };
            second.OnRequest += (peer, request) => peer.DownloadStream(request, folder, new CancellationTokenSource());
            try
            {
                using (UdpClient stranger = new UdpClient())
                using (MemoryStream packet = new MemoryStream())
                {
                    // leaveOpen true keeps packet usable after the DeflateStream is disposed, and
                    // disposing it flushes the compressed bytes into packet.
                    using (DeflateStream deflate = new DeflateStream(packet, CompressionMode.Compress, true))
                        new BinaryFormatter().Serialize(deflate, new NotAMessage());
                    // A datagram from a socket that is not a peer, holding a serialized
                    // NotAMessage. The final assertion checks that reading it never built that
                    // object.
                    stranger.Send(packet.ToArray(), (int)packet.Length, "127.0.0.1", secondPort);
                }
                Assert.True(await first.Connect(Pair("carol", "udp")));
                Assert.Equal("re: hi", (await first.Send("hi", 0, false)).Read(MessageHeader.Message));
                // ReadClientSocket gives the datagram's source, which must be first's bound port
                // on the loopback address.
                Assert.Equal(firstPort, sender.Port);
                Assert.Equal("127.0.0.1", sender.Address.ToString());

                using (MemoryStream stream = new MemoryStream(data))
                    Assert.True((await first.SendStream(stream, "udp.bin", 10, false, new CancellationTokenSource())).ReadBool(MessageHeader.Done));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "udp.bin")));
                Assert.False(NotAMessage.Built);
            }
            finally
            {
                // Closing both peers in finally frees the two ports even when an assertion fails.
                first.CloseConnection();
                second.CloseConnection();
            }
        }

        /// <summary>
        /// Notes whether a reader built it from the bytes of a datagram
        /// </summary>
        [Serializable]
        private class NotAMessage : ISerializable
        {
            public static bool Built;

            public NotAMessage()
            {
            }

            /// <summary>
            /// This is the constructor that ISerializable deserialization calls. Setting the static
            /// Built leaves a trace whenever any reader rebuilds the object from bytes.
            /// </summary>
            protected NotAMessage(SerializationInfo info, StreamingContext context)
            {
                Built = true;
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
            }
        }
    }
}
