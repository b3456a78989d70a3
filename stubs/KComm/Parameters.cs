// Stands in for the device maker's KComm library, which can't be had: the parameters of its connections.
namespace KComm.Parameters
{
    using System.Net;

    /// <summary>
    /// Kinds of connection.
    /// </summary>
    public enum CONNECTION_TYPE
    {
        SERIAL,
        USB,
        UDP,
        TCP,
    }

    /// <summary>
    /// What every connection's parameters hold.
    /// </summary>
    public class ConnectionParams
    {
        public CONNECTION_TYPE connection_type;
    }

    /// <summary>
    /// Parameters of a UDP connection.
    /// </summary>
    public class ConnectionParamsUDP : ConnectionParams
    {
        public IPAddress ipAddress;
        public int port;

        /// <summary>
        /// Kept as set: this connection always receives on a thread of its own.
        /// </summary>
        public bool hasReceiveThread;
    }

    /// <summary>
    /// Parameters of a TCP connection.
    /// </summary>
    public class ConnectionParamsTCP : ConnectionParams
    {
        public IPAddress ipAddress;
        public int port;
    }

    /// <summary>
    /// Parameters of a serial or USB-serial connection.
    /// </summary>
    public class ConnectionParamsSerial : ConnectionParams
    {
        public string portName;
        public int baudRate = 115200;
    }
}
