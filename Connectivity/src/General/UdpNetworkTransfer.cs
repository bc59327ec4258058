/*
 * Carries messages as single UDP datagrams. Write serializes a message through PreparePacket and
 * sends it to a fixed endpoint or to the Ip and Port carried by the message. A background loop
 * started in the constructor receives datagrams, deflate-decompresses and deserializes them, and
 * decrypts them with the current password. Each decoded message is stamped with the sender's
 * address and handed on through InvokeOnMessage.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading.Tasks;
using System;
using Connectivity.Model;

namespace Connectivity.General
{
    class UdpNetworkTransfer : NetworkTransfer, ITransfer
    {
        private readonly UdpClient client;
        private readonly IConnectionDetail connectionDetail;
        /// <summary>
        /// Once set, Write refuses to send and the receive loop exits.
        /// </summary>
        public bool isClosed = false;

        public UdpNetworkTransfer(UdpClient client, IConnectionDetail connectionDetail, string password) : base(password)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            this.client = client;
            this.connectionDetail = connectionDetail;
            // Receiving starts as soon as the object exists, so messages can arrive before any
            // handler is attached.
            ReadStream();
        }

        public Task<bool> Write(IMessageForm message)
        {
            return Task.Run(() =>
            {
                // The lock keeps sends one at a time on the shared client.
                lock (WriteLock)
                {
                    try
                    {
                        if (isClosed) return false;
                        // A fixed connection detail takes precedence; otherwise each message
                        // supplies its own destination, as SetHostName adds it.
                        string destinationIp = connectionDetail?.HostName ?? message.Read(MessageHeader.Ip) as string;
                        int destinationPort = connectionDetail?.Port ?? message.ReadInt(MessageHeader.Port);
                        // With no destination nothing is sent, and the write reports failure.
                        if (string.IsNullOrEmpty(destinationIp) || destinationPort == 0) return false;

                        using (MemoryStream ms = PreparePacket(message))
                        {
                            client.Send(ms.ToArray(), (int)ms.Length, destinationIp, destinationPort);
                        }

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            });
        }

        private void ReadStream()
        {
            Task.Run(() =>
            {
                // Starting at -1 allows one extra failure before the first success; every
                // successful read resets the count to 0.
                int errorCount = -1;
                while (!isClosed && errorCount < MaxErrorCount)
                {
                    IMessageForm message = Read();
                    if (message != null)
                    {
                        errorCount = 0;
                        InvokeOnMessage(message);
                    }
                    else
                        errorCount++;
                }
            });
        }

        private IMessageForm Read()
        {
            try
            {
                // The receive blocks this background task. A socket error, a packet that fails to
                // decode or decrypt, or an empty datagram all end up as null.
                UdpReceiveResult data = client.ReceiveAsync().Result;
                if (data.Buffer?.Length > 0)
                {
                    using (DeflateStream compressionStream = new DeflateStream(new MemoryStream(data.Buffer), CompressionMode.Decompress, true))
                    {
                        object deserializedObject = ReaderFormatter.Deserialize(compressionStream);
                        if (deserializedObject is EncryptMessage encryptMessage)
                        {
                            IMessageForm res = ByteEncryption.DecryptMessage(encryptMessage, Password);
                            // The sender's address is recorded so that replies and
                            // ReadClientSocket can find the peer.
                            res.Add(MessageHeader.Ip, data.RemoteEndPoint.Address.ToString());
                            res.Add(MessageHeader.Port, data.RemoteEndPoint.Port);
                            return res;
                        }
                    }
                }
            }
            catch
            { }

            return null;
        }
    }
}
