// Plain stand-in for a Protocol 3000 device: starts DeviceStandIn from the command line.
namespace Device
{
    using System;
    using System.Threading;

    public static class Program
    {
        /// <summary>
        /// Usage: Device FOLDER [UDP-PORT] [TCP-PORT] [MEM-ARCH]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Device FOLDER [UDP-PORT] [TCP-PORT] [MEM-ARCH]");
                return 2;
            }

            int udpPort = args.Length > 1 ? int.Parse(args[1]) : 50000;
            int tcpPort = args.Length > 2 ? int.Parse(args[2]) : 5000;
            int memArch = args.Length > 3 ? int.Parse(args[3]) : 1;
            using (DeviceStandIn device = new DeviceStandIn(args[0], udpPort, tcpPort, memArch))
            {
                Console.WriteLine("Device stand-in on 127.0.0.1, UDP " + device.UdpPort + ", TCP " + device.TcpPort + ", files in " + device.Folder);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
