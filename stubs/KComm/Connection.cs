// Stands in for the device maker's KComm library, which can't be had: the base of its connections.
// Wire format: Protocol 3000 lines ("#NAME params\r" out, "~NN@NAME params OK\r\n" back) and
// file packets (number, length, data, KCRC; all big-endian), as the project's design gives.
namespace KComm.Connections
{
    using KComm.Parameters;
    using KComm.Protocols;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Reports a file packet that was answered, or the error that ended the file.
    /// </summary>
    /// <param name="currentPacket">Number of the packet, from 1.</param>
    /// <param name="totalPackets">Packets in the file.</param>
    /// <param name="error">Null if none error was encountered, string otherwise.</param>
    public delegate void FilePacketWasSendHandler(int currentPacket, int totalPackets, string error);

    /// <summary>
    /// A connection to a Protocol 3000 device.
    /// </summary>
    public abstract class Connection
    {
        #region Private Constants

        /// <summary>
        /// Seconds to wait for a reply when none is given.
        /// </summary>
        private const long DEFAULT_TIMEOUT_SEC = 3;

        private const int PING_TIMEOUT_SEC = 2;
        private const int ACKNOWLEDGMENT_TIMEOUT_SEC = 2;
        private const int RETRY_NUM = 3;

        #endregion Private Constants

        #region Objects

        private readonly List<string> _replies = new List<string>();
        private readonly List<byte> _line = new List<byte>();
        private ConnectionParams _connectionParams;
        private bool _connected;

        #endregion Objects

        #region Events

        /// <summary>
        /// Raised for each reply that arrives, after ReceivedBytes holds its bytes.
        /// </summary>
        public event EventHandler ReceivedEvent;

        /// <summary>
        /// Raised after each answered file packet, or with an error text when the file is given up.
        /// </summary>
        public event FilePacketWasSendHandler FilePacketWasSend;

        #endregion Events

        #region Public Properties

        public Protocol protocol;

        /// <summary>
        /// Kept as set: this connection has no Protocol 2000 to switch to.
        /// </summary>
        public bool AvoidSwitchToP2KInPing { get; set; }

        /// <summary>
        /// Parameter of the LOGIN command, for a secure device.
        /// </summary>
        public string LoginParam { get; set; }

        /// <summary>
        /// Bytes of file data in each packet.
        /// </summary>
        public int PacketSize { get; set; } = 50;

        /// <summary>
        /// Seconds to wait for each packet's answer (0: the default).
        /// </summary>
        public int ForceAcknowledgmentTimeOutInSec { get; set; }

        /// <summary>
        /// Times to send a packet again (0: the default).
        /// </summary>
        public int ForceRetryNum { get; set; }

        /// <summary>
        /// The bytes of the last reply.
        /// </summary>
        public byte[] ReceivedBytes { get; private set; } = new byte[0];

        #endregion Public Properties

        #region Public Methods

        public void addConnectionParams(ConnectionParams connectionParams)
        {
            _connectionParams = connectionParams;
        }

        public ConnectionParams getConnectionParams()
        {
            return _connectionParams;
        }

        /// <summary>
        /// Opens the connection and starts receiving.
        /// </summary>
        public void Connect()
        {
            Open();
            _line.Clear();
            _connected = true;
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
        }

        public void Disconnect()
        {
            _connected = false;
            Close();
        }

        public bool isConnected()
        {
            return _connected;
        }

        public void SetIsConnected(bool connected)
        {
            _connected = connected;
        }

        /// <summary>
        /// Whether the device asks for LOGIN.
        /// </summary>
        public bool isSecure()
        {
            return protocol is Protocol3000 && ((Protocol3000)protocol).IsSecure;
        }

        /// <summary>
        /// Sends the command and waits for nothing.
        /// </summary>
        public void Send(string cmd)
        {
            Write(Encoding.ASCII.GetBytes(cmd));
        }

        public string SendWaitResponse(string cmd)
        {
            return SendWaitResponse(cmd, null, DEFAULT_TIMEOUT_SEC);
        }

        public string SendWaitResponse(string cmd, long timeoutSec)
        {
            return SendWaitResponse(cmd, null, timeoutSec);
        }

        /// <summary>
        /// Sends the command and returns the first reply that holds expected or "ERR", as it came.
        /// </summary>
        /// <param name="cmd">Command to send.</param>
        /// <param name="expected">Text the reply must hold; null: any reply.</param>
        /// <param name="timeoutSec">Seconds to wait.</param>
        /// <returns>The reply, or "" when none came.</returns>
        public string SendWaitResponse(string cmd, string expected, long timeoutSec)
        {
            return WriteWaitReply(Encoding.ASCII.GetBytes(cmd), expected, timeoutSec);
        }

        /// <summary>
        /// Sends "#NAME param\r", or "#NAME? param\r" for a query, and returns the reply.
        /// </summary>
        /// <param name="isQuery">Send the query form of the command.</param>
        /// <param name="isWaitForOk">Wait for the reply that holds " OK" (or "ERR"), not just the first.</param>
        public string SendCommandWaitResponse(string name, string param, bool isQuery, bool isWaitForOk)
        {
            string cmd = "#" + name + (isQuery ? "?" : "") + (string.IsNullOrEmpty(param) ? "" : " " + param) + "\r";
            return SendWaitResponse(cmd, isWaitForOk ? " OK" : null, DEFAULT_TIMEOUT_SEC);
        }

        /// <summary>
        /// True when the device answers the ping OK.
        /// </summary>
        public bool ping()
        {
            bool ok = false;
            try
            {
                ok = SendWaitResponse("#\r", "OK", PING_TIMEOUT_SEC).Contains("OK");
            }
            catch (Exception)
            {
            }
            if (!ok)
            {
                _connected = false;
            }
            return ok;
        }

        /// <summary>
        /// Sends the file in packets of PacketSize, each sent again until answered OK.
        /// </summary>
        /// <param name="file">File data.</param>
        /// <returns>The device's last line, or "TIME OUT" when a packet is never answered.</returns>
        public string SendFileWaitResponse(byte[] file)
        {
            int timeoutSec = ForceAcknowledgmentTimeOutInSec > 0 ? ForceAcknowledgmentTimeOutInSec : ACKNOWLEDGMENT_TIMEOUT_SEC;
            int retryNum = ForceRetryNum > 0 ? ForceRetryNum : RETRY_NUM;
            int totalPackets = (file.Length + PacketSize - 1) / PacketSize;
            KCRC crc = new KCRC(0);
            string answer = "";

            for (int packet = 1; packet <= totalPackets; packet++)
            {
                int offset = (packet - 1) * PacketSize;
                int length = Math.Min(PacketSize, file.Length - offset);
                byte[] data = new byte[length];
                Array.Copy(file, offset, data, 0, length);
                crc.initCrc();
                int dataCrc = crc.ComputeChecksum(data);

                List<byte> bytes = new List<byte> { (byte)(packet >> 8), (byte)packet, (byte)(length >> 8), (byte)length };
                bytes.AddRange(data);
                bytes.Add((byte)(dataCrc >> 8));
                bytes.Add((byte)dataCrc);

                answer = "";
                for (int i = 0; i <= retryNum && !answer.Contains(" OK"); i++)
                {
                    answer = WriteWaitReply(bytes.ToArray(), "@" + packet.ToString("D4"), timeoutSec);
                }

                if (!answer.Contains(" OK"))
                {
                    FilePacketWasSend?.Invoke(packet, totalPackets, "Packet " + packet + " was not answered");
                    return "TIME OUT";
                }
                FilePacketWasSend?.Invoke(packet, totalPackets, null);
            }

            string last = WaitReply(null, timeoutSec);
            return last == "" ? answer : last;
        }

        #endregion Public Methods

        #region Protected Methods

        protected abstract void Open();

        protected abstract void Close();

        protected abstract void Write(byte[] data);

        /// <summary>
        /// Waits for bytes from the device.
        /// </summary>
        /// <returns>How many bytes were read; 0 when the connection is closed.</returns>
        protected abstract int Read(byte[] buffer);

        /// <summary>
        /// Whether a reply is handed on.
        /// </summary>
        protected virtual bool Accepts(string reply)
        {
            return true;
        }

        #endregion Protected Methods

        #region Private Methods

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = Read(buffer)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        _line.Add(buffer[i]);
                        if (buffer[i] == '\n')
                        {
                            OnReply(_line.ToArray());
                            _line.Clear();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnReply(byte[] bytes)
        {
            string reply = Encoding.ASCII.GetString(bytes);
            if (!Accepts(reply))
            {
                return;
            }
            ReceivedBytes = bytes;
            lock (_replies)
            {
                _replies.Add(reply);
                Monitor.PulseAll(_replies);
            }
            ReceivedEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes the bytes and waits for their answer: a reply that came before is not it.
        /// </summary>
        private string WriteWaitReply(byte[] bytes, string expected, long timeoutSec)
        {
            lock (_replies)
            {
                _replies.Clear();
            }
            Write(bytes);
            return WaitReply(expected, timeoutSec);
        }

        /// <summary>
        /// Takes the first reply that holds expected or "ERR" (any reply when expected is null).
        /// </summary>
        private string WaitReply(string expected, long timeoutSec)
        {
            DateTime end = DateTime.Now.AddSeconds(timeoutSec);
            lock (_replies)
            {
                while (true)
                {
                    int index = _replies.FindIndex(x => expected == null || x.Contains(expected) || x.Contains("ERR"));
                    if (index >= 0)
                    {
                        string reply = _replies[index];
                        _replies.RemoveRange(0, index + 1);
                        return reply;
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        return "";
                    }
                    Monitor.Wait(_replies, left);
                }
            }
        }

        #endregion Private Methods
    }
}
