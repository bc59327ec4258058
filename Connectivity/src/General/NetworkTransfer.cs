using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace Connectivity.General
{
    /// <summary>
    /// What TCP and UDP transfers share: the password, the packet format and the message event
    /// </summary>
    public abstract class NetworkTransfer
    {
        protected const int MaxErrorCount = 10;

        public NetworkTransfer(string password)
        {
            Password = password;
            ReaderFormatter = new BinaryFormatter { Binder = new MessageBinder() };
        }

        public event Action<IMessageForm> OnMessage;

        public string Password { get; private set; }
        protected object WriteLock { get; } = new object();
        protected BinaryFormatter ReaderFormatter { get; }

        public void ChangePassword(string newPassword)
        {
            Password = newPassword;
        }

        /// <summary>
        /// The message encrypted with the current password, serialized and deflated
        /// </summary>
        protected MemoryStream PreparePacket(IMessageForm message)
        {
            MemoryStream ms = new MemoryStream();
            using (DeflateStream compressionStream = new DeflateStream(ms, CompressionMode.Compress, true))
                ReaderFormatter.Serialize(compressionStream, ByteEncryption.EncryptMessage(message, Password));
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Raised on the reading thread, so a message is handled before the next one is read
        /// </summary>
        protected void InvokeOnMessage(IMessageForm message)
        {
            try
            {
                OnMessage?.Invoke(message);
            }
            catch
            { }
        }
    }
}
