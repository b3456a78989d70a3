// Stands in for the device maker's KComm library, which can't be had: its TCP connection.
// Replies come on the stream, split at line ends.
namespace KComm.Connections
{
    using KComm.Parameters;
    using System.Net.Sockets;

    /// <summary>
    /// A connection to a device over TCP.
    /// </summary>
    public class ConnectionTCP : Connection
    {
        private TcpClient _client;
        private NetworkStream _stream;

        protected override void Open()
        {
            ConnectionParamsTCP tcpParams = (ConnectionParamsTCP)getConnectionParams();
            _client = new TcpClient();
            _client.Connect(tcpParams.ipAddress, tcpParams.port);
            _stream = _client.GetStream();
        }

        protected override void Close()
        {
            _client?.Close();
        }

        protected override void Write(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }

        protected override int Read(byte[] buffer)
        {
            return _stream.Read(buffer, 0, buffer.Length);
        }
    }
}
