/*
 * A serializable holder for the bytes that ByteEncryption produces and reads.
 */
using System;

namespace Connectivity.Model
{
    [Serializable]
    public class EncryptMessage : IEncryptMessage
    {
        public byte[] Message { get; set; }
    }
}
