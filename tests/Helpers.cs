/*
 * Shared test helpers for loopback servers: free port lookup, connection details, pairing messages
 * and polling. Test parallelization is off for the assembly, since these tests share ports, files
 * and the working folder.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Connectivity;
using Connectivity.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Helpers
    {
        /// <summary>
        /// Milliseconds; this serves as the connection timeout, the HTTP client timeout and the
        /// longest wait in WaitUntil.
        /// </summary>
        public const int Timeout = 5000;

        public static int FreePort()
        {
            // Binding port zero lets the system choose an unused port, which is read back and
            // released for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static ConnectionDetail Detail(int port, ConnectionType type)
        {
            return new ConnectionDetail { HostName = "127.0.0.1", Port = port, Timeout = Timeout, ConnectionType = type };
        }

        public static IMessageForm Pair(string name, string password)
        {
            IMessageForm pair = new MessageForm { MessageType = MessageType.Pair };
            pair.Add(MessageHeader.Name, name);
            pair.Add(MessageHeader.Password, password);
            return pair;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < Timeout)
                Thread.Sleep(20);
            // Checking once more after the loop makes a timed-out wait fail the test rather than
            // return quietly.
            Assert.True(condition());
        }
    }
}
