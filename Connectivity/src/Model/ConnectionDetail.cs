namespace Connectivity.Model
{
    public class ConnectionDetail : IConnectionDetail
    {
        public string HostName { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Milliseconds to wait for a connection or an answer
        /// </summary>
        public int Timeout { get; set; }
        public ConnectionType ConnectionType { get; set; }
    }
}
