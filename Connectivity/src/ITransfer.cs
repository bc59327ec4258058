/*
 * OnMessage delivers decoded incoming messages, Write reports success as a bool, and
 * ChangePassword affects later traffic.
 */
using System;
using System.Threading.Tasks;

namespace Connectivity
{
    /// <summary>
    /// Transfers messages from one client to another
    /// Can be TCP or UDP
    /// </summary>
    public interface ITransfer
    {
        event Action<IMessageForm> OnMessage;
        Task<bool> Write(IMessageForm message);
        void ChangePassword(string newPassword);
    }
}
