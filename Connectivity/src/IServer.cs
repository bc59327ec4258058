/*
 * Listener that hands each new client to OnGetNew and finds clients by endpoint or predicate.
 */
using System;
using System.Collections.Generic;

namespace Connectivity
{
    public interface IServer
    {
        event Action<IServer, IClient> OnGetNew;

        IConnectionDetail ServerDetail { get; }
        bool IsListening { get; }
        int ClientCount { get; }

        bool Start();
        bool Stop();
        IClient GetClient(string ip, int port);
        List<IClient> GetClient(Func<IClient, bool> searchFunc);
    }
}
