/*
 * Transport kinds that an IConnectionDetail selects for a connection.
 */
namespace Connectivity
{
    public enum ConnectionType
    {
        None,
        Tcp,
        Udp,
        Http,
        Server
    }
}
