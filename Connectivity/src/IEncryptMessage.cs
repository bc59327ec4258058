/*
 * Container for a payload that is still encrypted.
 */
namespace Connectivity
{
    public interface IEncryptMessage
    {
        byte[] Message { get; set; }
    }
}
