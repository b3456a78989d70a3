// Stands in for the device maker's KComm library, which can't be had: its UDP connection.
// Each command, reply and file packet is one datagram.
namespace KComm.Connections
{
    using KComm.Parameters;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// A connection to a device over UDP.
    /// </summary>
    public class ConnectionUDP : Connection
    {
        private UdpClient _client;

        protected override void Open()
        {
            ConnectionParamsUDP udpParams = (ConnectionParamsUDP)getConnectionParams();
            _client = new UdpClient();
            _client.Connect(udpParams.ipAddress, udpParams.port);
        }

        protected override void Close()
        {
            _client?.Close();
        }

        protected override void Write(byte[] data)
        {
            _client.Send(data, data.Length);
        }

        protected override int Read(byte[] buffer)
        {
            while (true)
            {
                try
                {
                    IPEndPoint from = null;
                    byte[] datagram = _client.Receive(ref from);
                    datagram.CopyTo(buffer, 0);
                    return datagram.Length;
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused ||
                                                e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // No device listens yet: keep receiving.
                }
            }
        }
    }
}
