// Stands in for the device maker's KComm library, which can't be had: its protocols.
namespace KComm.Protocols
{
    /// <summary>
    /// The protocol that a connection speaks.
    /// </summary>
    public class Protocol
    {
        public enum DATA_TYPE
        {
            STRING,
        }

        public DATA_TYPE data_type;
        public int protocol_ver_mayor;
        public int protocol_ver_minor;
    }

    /// <summary>
    /// Protocol 3000: "#NAME params\r" out, "~NN@NAME params OK\r\n" back.
    /// </summary>
    public class Protocol3000 : Protocol
    {
        /// <summary>
        /// Creates the protocol.
        /// </summary>
        /// <param name="isSecure">Whether the device asks for LOGIN.</param>
        public Protocol3000(bool isSecure)
        {
            IsSecure = isSecure;
        }

        public bool IsSecure { get; private set; }
    }
}
