/*
 * Runs one end of a TCP connection on top of TransferFuncs. It owns the TcpClient and builds a
 * TcpNetworkTransfer over its stream, whose messages go to Transfer_OnMessage. The connecting side
 * dials, starts reading and then pairs; the accepting side is started by the server. Every way of
 * ending goes through CloseConnection, which runs only once.
 */
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Connectivity.General
{
    public class TcpNetworkClient : TransferFuncs
    {
        private readonly TcpClient client;
        private readonly string password;
        private TcpNetworkTransfer tcpTransfer;
        /// <summary>
        /// This is 0 while open and 1 once CloseConnection has begun; it is changed only through
        /// Interlocked.Exchange.
        /// </summary>
        private int closed = 0;

        /// <summary>
        /// The connecting side: Connect reaches clientDetail
        /// </summary>
        public TcpNetworkClient(IConnectionDetail clientDetail, string password)
        {
            ClientDetail = clientDetail;
            this.password = password;
            client = new TcpClient();
        }

        /// <summary>
        /// The server's side of an accepted connection; the server starts it once OnGetNew is handled
        /// </summary>
        public TcpNetworkClient(TcpClient client, IConnectionDetail clientDetail, string password)
        {
            ClientDetail = clientDetail;
            this.client = client;
            this.password = password;
            CreateTransfer();
        }

        public override bool IsConnected => client.Connected && closed == 0;

        public override Task<bool> Connect(IMessageForm pairMessage)
        {
            return Task.Run(() => ConnectToServer(pairMessage));
        }

        protected override bool ConnectToServer(IMessageForm pairMessage)
        {
            try
            {
                // On a timeout the client is closed and false is returned. A refused or
                // unresolvable connection throws inside Wait, is caught, and also gives false.
                if (!client.ConnectAsync(ClientDetail.HostName, ClientDetail.Port).Wait(ClientDetail.Timeout))
                {
                    client.Close();
                    return false;
                }
            }
            catch
            {
                return false;
            }

            // The transfer needs the connected stream, so it is built here, with its handlers
            // hooked before reading starts.
            CreateTransfer();
            StartReading();
            if (SendPairMessage(pairMessage))
                return true;
            CloseConnection();
            return false;
        }

        private void CreateTransfer()
        {
            tcpTransfer = new TcpNetworkTransfer(client.GetStream(), password);
            tcpTransfer.OnMessage += Transfer_OnMessage;
            tcpTransfer.OnClose += () => CloseConnection();
            transfer = tcpTransfer;
        }

        internal void StartReading()
        {
            tcpTransfer.Start();
        }

        public override bool CloseConnection()
        {
            // The first caller sees 0 and goes on. A callback from OnClose, or a second call,
            // returns false at once.
            if (Interlocked.Exchange(ref closed, 1) == 1) return false;
            if (tcpTransfer != null)
                tcpTransfer.isClosed = true;
            // Shutdown would throw on a socket that is no longer connected.
            if (client.Connected)
                client.Client.Shutdown(SocketShutdown.Both); // Wakes the reading thread
            client.Close();
            InvokeOnDisconnect();
            return base.CloseConnection();
        }
    }
}
