/*
 * Endpoint, timeout and transport kind for one connection.
 */
namespace Connectivity
{
    public interface IConnectionDetail
    {
        string HostName { get; set; }
        int Port { get; set; }
        int Timeout { get; set; }
        ConnectionType ConnectionType { get; set; }
    }
}
