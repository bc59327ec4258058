/*
 * A UDP peer built on TransferFuncs. The UdpClient bound to the local port is shared with a
 * UdpNetworkTransfer, whose messages go to Transfer_OnMessage. There is no connection to set up,
 * so Connect only sends the pair message. CloseConnection marks the transfer closed, closes the
 * socket and raises OnDisconnect.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Connectivity.General
{
    public class UdpNetworkClient : TransferFuncs
    {
        private readonly UdpClient client;

        /// <summary>
        /// Binds localPort and sends to the peer of clientDetail; it receives from the start
        /// </summary>
        public UdpNetworkClient(IConnectionDetail clientDetail, int localPort, string password)
        {
            ClientDetail = clientDetail;
            client = new UdpClient(localPort);
            UdpNetworkTransfer udpTransfer = new UdpNetworkTransfer(client, clientDetail, password);
            udpTransfer.OnMessage += Transfer_OnMessage;
            transfer = udpTransfer;
        }

        public override Task<bool> Connect(IMessageForm pairMessage)
        {
            return Task.Run(() => ConnectToServer(pairMessage));
        }

        protected override bool ConnectToServer(IMessageForm pairMessage)
        {
            return SendPairMessage(pairMessage);
        }

        public override bool CloseConnection()
        {
            ((UdpNetworkTransfer)transfer).isClosed = true;
            client.Close();
            InvokeOnDisconnect();
            return base.CloseConnection();
        }
    }
}
