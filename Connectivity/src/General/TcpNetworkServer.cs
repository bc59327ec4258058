/*
 * Listens for TCP connections and wraps each accepted socket in a TcpNetworkClient kept in a
 * shared list. A background loop accepts sockets and records the remote address and port as the
 * client's detail. It then raises OnGetNew, and only after that starts the client's reading, so
 * handlers hooked in OnGetNew see every message. A client leaves the list when it disconnects, and
 * every read or change of the list happens under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Connectivity.Model;

namespace Connectivity.General
{
    public class TcpNetworkServer : IServer
    {
        private readonly List<IClient> clients = new List<IClient>();
        private readonly string password;
        private TcpListener listener;

        public TcpNetworkServer(IConnectionDetail serverDetail, string password)
        {
            ServerDetail = serverDetail;
            this.password = password;
        }

        public event Action<IServer, IClient> OnGetNew;

        public IConnectionDetail ServerDetail { get; }
        public bool IsListening => listener != null;
        public int ClientCount
        {
            get
            {
                lock (clients)
                    return clients.Count;
            }
        }

        public bool Start()
        {
            try
            {
                // An empty host name listens on every interface; otherwise the first address the
                // name resolves to is used. Any failure leaves IsListening false.
                IPAddress address = string.IsNullOrEmpty(ServerDetail.HostName) ? IPAddress.Any : Dns.GetHostAddresses(ServerDetail.HostName)[0];
                listener = new TcpListener(address, ServerDetail.Port);
                listener.Start();
            }
            catch
            {
                listener = null;
                return false;
            }

            Task.Run(() => Accept(listener));
            return true;
        }

        private async Task Accept(TcpListener tcpListener)
        {
            while (true)
            {
                TcpClient socket;
                try
                {
                    socket = await tcpListener.AcceptTcpClientAsync();
                }
                catch
                {
                    return; // Stopped
                }

                IPEndPoint remote = (IPEndPoint)socket.Client.RemoteEndPoint;
                TcpNetworkClient client = new TcpNetworkClient(socket, new ConnectionDetail
                {
                    HostName = remote.Address.ToString(),
                    Port = remote.Port,
                    Timeout = ServerDetail.Timeout,
                    ConnectionType = ConnectionType.Tcp
                }, password);
                // The handler removes the client from the list when it closes, whichever side
                // ended the connection.
                client.OnDisconnect += oldClient =>
                {
                    lock (clients)
                        clients.Remove(oldClient);
                };
                lock (clients)
                    clients.Add(client);
                OnGetNew?.Invoke(this, client);
                client.StartReading();
            }
        }

        public bool Stop()
        {
            if (listener == null) return false;
            listener.Stop();
            listener = null;
            // GetClient returns a copy, so the handlers that remove each client as it closes do
            // not change the list being walked.
            foreach (IClient client in GetClient(client => true))
                client.CloseConnection();
            return true;
        }

        public IClient GetClient(string ip, int port)
        {
            return GetClient(client => client.ClientDetail.HostName == ip && client.ClientDetail.Port == port).FirstOrDefault();
        }

        public List<IClient> GetClient(Func<IClient, bool> searchFunc)
        {
            lock (clients)
                return clients.Where(searchFunc).ToList();
        }
    }
}
