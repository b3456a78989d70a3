// Stands in for the device maker's KComm library, which can't be had: its serial and USB-serial connection.
// Replies come on the line, split at line ends.
namespace KComm.Connections
{
    using KComm.Parameters;
    using System.IO.Ports;
    using System.Text.RegularExpressions;

    /// <summary>
    /// A connection to a device over a serial port.
    /// </summary>
    public class ConnectionSerial : Connection
    {
        private SerialPort _port;

        /// <summary>
        /// When set, a reply without its "~NN@" device id is passed over.
        /// </summary>
        public bool IsCheckOnlyDataReceivedWithId { get; set; }

        protected override void Open()
        {
            ConnectionParamsSerial serialParams = (ConnectionParamsSerial)getConnectionParams();
            _port = new SerialPort(serialParams.portName, serialParams.baudRate);
            _port.Open();
        }

        protected override void Close()
        {
            _port?.Close();
        }

        protected override void Write(byte[] data)
        {
            _port.Write(data, 0, data.Length);
        }

        protected override int Read(byte[] buffer)
        {
            return _port.BaseStream.Read(buffer, 0, buffer.Length);
        }

        protected override bool Accepts(string reply)
        {
            return !IsCheckOnlyDataReceivedWithId || Regex.IsMatch(reply, @"^~\d+@");
        }
    }
}
