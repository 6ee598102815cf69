using System.Net.Sockets;

namespace HttpHandlerSpace
{
    /// <summary> Checks whether hosts can be reached. </summary>
    public static class SocketHandler
    {
        /// <summary> Opens a TCP connection to the host's http port. A failed lookup or connect throws a SocketException. </summary>
        /// <returns> whether the connection was made. </returns>
        public static bool CanHttpConnect(string host)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(host, 80);
                return client.Connected;
            }
        }
    }
}
