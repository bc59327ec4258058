/*
 * Sends each file named on the command line to a TCP server. It pairs once with a name and
 * password, then streams the files one after another over the same connection and prints progress
 * as it goes. It returns 2 for too few arguments, 1 when pairing fails or any file does not
 * arrive, and 0 otherwise.
 */
using System;
using System.IO;
using System.Threading;
using Connectivity.General;
using Connectivity.Model;

namespace Connectivity.Example
{
    /// <summary>
    /// Sends files to a Connectivity TCP server such as NHNetworkSaver
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: mono Example.exe <host> <port> <name> <password> <file>...");
                return 2;
            }

            // The password passed here is null, so message bytes go unencrypted; the name and
            // password given below travel only inside the pair message.
            TcpNetworkClient client = new TcpNetworkClient(new ConnectionDetail { HostName = args[0], Port = int.Parse(args[1]), Timeout = 10000, ConnectionType = ConnectionType.Tcp }, null);
            IMessageForm pairMessage = new MessageForm { MessageType = MessageType.Pair };
            pairMessage.Add(MessageHeader.Name, args[2]);
            pairMessage.Add(MessageHeader.Password, args[3]);
            if (!client.Connect(pairMessage).Result)
            {
                Console.WriteLine($"Could not pair with {args[0]}:{args[1]}");
                return 1;
            }
            client.OnTransferUpdate += (sender, message, bytesPerSecond, percentage, isSending) => Console.WriteLine($"{percentage:0.0}% at {bytesPerSecond / 1000:0.0} KB/s");

            int failed = 0;
            for (int i = 4; i < args.Length; i++)
            {
                using (FileStream file = File.OpenRead(args[i]))
                {
                    // Each file gets a new id from the hash of a random Guid. .Result blocks until
                    // SendStream's task ends, so the files go strictly one at a time.
                    IMessageForm result = client.SendStream(file, Path.GetFileName(args[i]), Guid.NewGuid().GetHashCode(), false, new CancellationTokenSource()).Result;
                    bool arrived = result != null && result.ReadBool(MessageHeader.Done) && !result.ReadBool(MessageHeader.Cancel);
                    Console.WriteLine($"{args[i]}: {(arrived ? "arrived whole" : "not sent")}");
                    if (!arrived) failed++;
                }
            }
            client.CloseConnection();
            return failed == 0 ? 0 : 1;
        }
    }
}
