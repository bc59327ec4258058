/*
 * Contract for a paired peer connection. Sends return the peer's reply or null, incoming messages
 * are sorted into the new, request and pair events, streams go out with SendStream and arrive with
 * DownloadStream, and progress is reported with speed, percentage and a sending flag.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Connectivity
{
    public interface IClient
    {
        event Action<IClient, IMessageForm> OnGetNew;
        event Action<IClient, IMessageForm, double, double, bool> OnTransferUpdate;
        event Action<IClient, IMessageForm> OnRequest;
        event Action<IClient, IMessageForm> OnPair;
        event Action<IClient> OnDisconnect;

        IConnectionDetail ClientDetail { get; }
        IMessageForm PairDetail { get; }
        bool IsConnected { get; }

        Task<bool> Connect(IMessageForm pairMessage);
        bool CloseConnection();

        Task<IMessageForm> Send(IMessageForm message, bool isResponse, bool longWait);
        Task<IMessageForm> Send(string message, int id, bool isResponse);
        Task<IMessageForm> Send(byte[] message, int id, bool isResponse);
        Task SendCancel(int id, string error, string hostName = "", int port = 0);
        Task<IMessageForm> SendStream(Stream message, string name, int id, bool isResponse, CancellationTokenSource cancellation, string hostName = "", int port = 0, bool isLive = false);
        Task<IMessageForm> DownloadStream(IMessageForm message, string path, CancellationTokenSource cancellation);
        IPEndPoint ReadClientSocket(IMessageForm message);
    }
}
