/*
 * Carries message forms over a connected stream as length-prefixed packets. Write frames each
 * packet under WriteLock and sends it in one call. A long-running reader reads the length and then
 * the packet, decompresses it, deserializes the EncryptMessage, decrypts it with the password and
 * raises OnMessage. When the reader stops, it marks the transfer closed and raises OnClose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Connectivity.Model;

namespace Connectivity.General
{
    /// <summary>
    /// Packets over a connected stream, each behind its length
    /// </summary>
    class TcpNetworkTransfer : NetworkTransfer, ITransfer
    {
        private readonly Stream stream;
        public bool isClosed = false;

        public event Action OnClose;

        public TcpNetworkTransfer(Stream stream, string password) : base(password)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            this.stream = stream;
        }

        /// <summary>
        /// Starts reading; the handlers of OnMessage are hooked by then
        /// </summary>
        public void Start()
        {
            // LongRunning gives the blocking read loop its own thread instead of holding a
            // thread-pool thread.
            Task.Factory.StartNew(ReadStream, TaskCreationOptions.LongRunning);
        }

        public Task<bool> Write(IMessageForm message)
        {
            return Task.Run(() =>
            {
                // The lock keeps two concurrent writers from interleaving their length and packet
                // bytes on the stream.
                lock (WriteLock)
                {
                    try
                    {
                        if (isClosed) return false;
                        using (MemoryStream ms = PreparePacket(message))
                        {
                            // One write for the length and the packet, so that the packet does not wait for the peer's ack
                            byte[] packet = BitConverter.GetBytes((int)ms.Length).Concat(ms.ToArray()).ToArray();
                            stream.Write(packet, 0, packet.Length);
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
            int errorCount = 0;
            byte[] length = new byte[sizeof(int)];
            // The loop ends on close, at end of stream, or after MaxErrorCount bad packets in a
            // row; a good packet resets the count.
            while (!isClosed && errorCount < MaxErrorCount)
            {
                try
                {
                    if (!ReadAll(length)) break;
                    // The length uses BitConverter's machine byte order. A negative value throws
                    // here and counts as an error.
                    byte[] packet = new byte[BitConverter.ToInt32(length, 0)];
                    if (!ReadAll(packet)) break;

                    IMessageForm message;
                    using (DeflateStream compressionStream = new DeflateStream(new MemoryStream(packet), CompressionMode.Decompress))
                        message = ByteEncryption.DecryptMessage((EncryptMessage)ReaderFormatter.Deserialize(compressionStream), Password);
                    errorCount = 0;
                    // An exception thrown out of an OnMessage handler is caught below and also
                    // counts as an error.
                    InvokeOnMessage(message);
                }
                catch
                {
                    errorCount++;
                }
            }

            isClosed = true;
            OnClose?.Invoke();
        }

        /// <summary>
        /// False when the peer has closed the stream
        /// </summary>
        private bool ReadAll(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                // Read may return fewer bytes than asked, for example 2 of the 4 length bytes, so
                // the loop continues until the buffer is full.
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0) return false;
                offset += read;
            }
            return true;
        }
    }
}
