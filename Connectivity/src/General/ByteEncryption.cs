/*
 * Turns a message form into bytes and back: BinaryFormatter serialization, then AES under a
 * SHA-256 key of the password when one is given. Encrypt and decrypt must get the same password,
 * because the key is derived afresh on each call and nothing in the bytes says whether they are
 * encrypted.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using Connectivity.Model;

namespace Connectivity.General
{
    /// <summary>
    /// Serializes a message and encrypts it with AES under a key made from the password.
    /// The random IV is kept in front of the encrypted bytes. No password: the bytes stay plain.
    /// </summary>
    public static class ByteEncryption
    {
        private const int IvLength = 16;

        public static EncryptMessage EncryptMessage(IMessageForm message, string password)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, message);
                if (string.IsNullOrEmpty(password))
                    return new EncryptMessage { Message = ms.ToArray() };

                using (Aes aes = CreateAes(password))
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = ms.ToArray();
                    // The output is the 16-byte IV followed by the ciphertext. With the default
                    // CBC mode and PKCS7 padding, a 100-byte form becomes 16 + 112 = 128 bytes.
                    return new EncryptMessage { Message = aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray() };
                }
            }
        }

        public static IMessageForm DecryptMessage(EncryptMessage message, string password)
        {
            byte[] plain = message.Message;
            if (!string.IsNullOrEmpty(password))
            {
                using (Aes aes = CreateAes(password))
                {
                    // The IV has to be set before CreateDecryptor, which reads it. A wrong
                    // password usually fails the padding check and throws, as the tests expect.
                    aes.IV = plain.Take(IvLength).ToArray();
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                        plain = decryptor.TransformFinalBlock(plain, IvLength, plain.Length - IvLength);
                }
            }

            using (MemoryStream ms = new MemoryStream(plain))
                return (IMessageForm)new BinaryFormatter { Binder = new MessageBinder() }.Deserialize(ms);
        }

        private static Aes CreateAes(string password)
        {
            // Aes.Create draws a random key and IV. The key is replaced by the 32-byte hash, so
            // AES-256 is used, while the random IV is kept.
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
            return aes;
        }
    }
}
