// Plain stand-in for a Protocol 3000 device, on 127.0.0.1: answers every command, takes file loads
// packet by packet (number, length, data, KCRC; all big-endian) and stores each file under its folder,
// as the project's design gives.
namespace Device
{
    using KComm;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// A device that listens on a UDP port and a TCP port.
    /// </summary>
    public class DeviceStandIn : IDisposable
    {
        #region Private Constants

        /// <summary>
        /// Commands that load a file.
        /// </summary>
        private static readonly string[] LOAD_COMMANDS = { "LDFW", "LDFPGA", "LDDANTE", "LDKB", "LDFWS", "FCT-ARM9-LOAD", "LDMF", "LDMFS", "LOAD" };

        #endregion Private Constants

        #region Objects

        private readonly UdpClient _udp;
        private readonly TcpListener _tcp;
        private readonly int _memArch;
        private readonly List<string> _commands = new List<string>();

        #endregion Objects

        #region Public Properties

        public string Folder { get; private set; }

        public int UdpPort { get; private set; }

        public int TcpPort { get; private set; }

        /// <summary>
        /// Name of a command that the device answers with an error, as one that can't carry it out.
        /// </summary>
        public string FailingCommand { get; set; }

        /// <summary>
        /// Every command received, in order, as it came without its "\r".
        /// </summary>
        public string[] Commands
        {
            get
            {
                lock (_commands)
                {
                    return _commands.ToArray();
                }
            }
        }

        #endregion Public Properties

        #region Contructor

        /// <summary>
        /// Starts the device.
        /// </summary>
        /// <param name="folder">Folder that holds the loaded files.</param>
        /// <param name="udpPort">UDP port; 0: any free one.</param>
        /// <param name="tcpPort">TCP port; 0: any free one.</param>
        /// <param name="memArch">Answer to MEM-ARCH?.</param>
        public DeviceStandIn(string folder, int udpPort = 0, int tcpPort = 0, int memArch = 1)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            _memArch = memArch;

            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            UdpPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            _tcp = new TcpListener(IPAddress.Loopback, tcpPort);
            _tcp.Start();
            TcpPort = ((IPEndPoint)_tcp.LocalEndpoint).Port;

            new Thread(ReceiveUdp) { IsBackground = true }.Start();
            new Thread(AcceptTcp) { IsBackground = true }.Start();
        }

        #endregion Contructor

        #region Public Methods

        public void Dispose()
        {
            _udp.Close();
            _tcp.Stop();
        }

        #endregion Public Methods

        #region Private Methods

        private void ReceiveUdp()
        {
            IPEndPoint sender = null;
            Session session = new Session(this, reply => _udp.Send(reply, reply.Length, sender));
            try
            {
                while (true)
                {
                    byte[] datagram = _udp.Receive(ref sender);
                    session.Receive(datagram, datagram.Length);
                }
            }
            catch (Exception)
            {
            }
        }

        private void AcceptTcp()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _tcp.AcceptTcpClient();
                    new Thread(() => ReceiveTcp(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        private void ReceiveTcp(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                Session session = new Session(this, reply => stream.Write(reply, 0, reply.Length));
                byte[] buffer = new byte[4096];
                try
                {
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        session.Receive(buffer, count);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion Private Methods

        /// <summary>
        /// What one peer sends: commands, and the packets of a file while one loads.
        /// </summary>
        private class Session
        {
            private readonly DeviceStandIn _device;
            private readonly Action<byte[]> _send;
            private readonly List<byte> _buffer = new List<byte>();
            private readonly KCRC _crc = new KCRC(0);

            private string _loadId;
            private string _loadCommand;
            private string _loadPath;
            private int _loadSize;
            private MemoryStream _loadData;

            public Session(DeviceStandIn device, Action<byte[]> send)
            {
                _device = device;
                _send = send;
            }

            public void Receive(byte[] bytes, int count)
            {
                _buffer.AddRange(bytes.Take(count));
                while (true)
                {
                    if (_loadCommand != null)
                    {
                        if (_buffer.Count < 4 || _buffer.Count < 6 + ((_buffer[2] << 8) | _buffer[3]))
                        {
                            return;
                        }
                        ReceivePacket(Take(6 + ((_buffer[2] << 8) | _buffer[3])));
                    }
                    else
                    {
                        int end = _buffer.IndexOf((byte)'\r');
                        if (end < 0)
                        {
                            return;
                        }
                        ReceiveCommand(Encoding.ASCII.GetString(Take(end + 1)).Trim());
                    }
                }
            }

            private byte[] Take(int count)
            {
                byte[] bytes = _buffer.Take(count).ToArray();
                _buffer.RemoveRange(0, count);
                return bytes;
            }

            private void Reply(string id, string text)
            {
                _send(Encoding.ASCII.GetBytes("~" + id + "@" + text + "\r\n"));
            }

            private void ReceiveCommand(string command)
            {
                Console.WriteLine("<- " + command);
                lock (_device._commands)
                {
                    _device._commands.Add(command);
                }

                Match match = Regex.Match(command, @"^#(?:(\d+)@)?(.*)$");
                string id = match.Groups[1].Success ? match.Groups[1].Value : "01";
                string text = match.Groups[2].Value;
                string name = text.Split(' ')[0];
                string param = text.Length > name.Length ? text.Substring(name.Length + 1) : "";

                if (text == "PROT-VER?")
                {
                    Reply(id, "PROT-VER 3000:1.0");
                }
                else if (text == "MEM-ARCH?")
                {
                    Reply(id, "MEM-ARCH " + _device._memArch);
                }
                else if (name == _device.FailingCommand)
                {
                    Reply(id, text + " ERR 001");
                }
                else if (LOAD_COMMANDS.Contains(name))
                {
                    string fileName = name == "LOAD" || name == "LDKB" ? param.Split(',')[0].TrimStart('/') : name;
                    _loadPath = Path.Combine(_device.Folder, fileName);
                    _loadSize = param.Split(',', ' ').Select(x => int.TryParse(x, out int size) ? size : -1).First(x => x >= 0);
                    _loadData = new MemoryStream();
                    _loadId = id;
                    _loadCommand = text;
                    Reply(id, text + " READY");
                }
                else
                {
                    if (name == "MKDIR")
                    {
                        Directory.CreateDirectory(Path.Combine(_device.Folder, param.TrimStart('/')));
                    }
                    Reply(id, text + " OK");
                }
            }

            private void ReceivePacket(byte[] packet)
            {
                int number = (packet[0] << 8) | packet[1];
                byte[] data = packet.Skip(4).Take(packet.Length - 6).ToArray();
                _crc.initCrc();
                if (_crc.ComputeChecksum(data) != ((packet[packet.Length - 2] << 8) | packet[packet.Length - 1]))
                {
                    Reply(_loadId, number.ToString("D4") + " ERR 003");
                    return;
                }

                _loadData.Write(data, 0, data.Length);
                Reply(_loadId, number.ToString("D4") + " OK");
                if (_loadData.Length >= _loadSize)
                {
                    File.WriteAllBytes(_loadPath, _loadData.ToArray());
                    Console.WriteLine("stored " + _loadData.Length + " bytes in " + _loadPath);
                    Reply(_loadId, _loadCommand + " OK");
                    _loadCommand = null;
                }
            }
        }
    }
}
