/*
 * Pins down, without a device, the rules the uploads rest on. These are the packet size SolvaRio
 * computes for a connection type and protocol version and what overrides it, the model check by
 * file name and by package, and the Utl helpers. Packet sizes come from the PacketSize helper,
 * which builds a connection without calling Connect, applies optional settings to a fresh SolvaRio
 * and asks for GetCalculatedPacketSize. The two packages made first each carry both a packet_size
 * line and a per-connection PacketSize advanced parameter, so the TCP, UDP and serial cases show
 * which of the two wins.
 */
namespace SolvaRio.Tests
{
    using KComm.Connections;
    using KComm.Parameters;
    using KComm.Protocols;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using Xunit;
    using static SolvaRio;

    /// <summary>
    /// The rules that the uploads rest on: packet sizes, model checks and Utl.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void GetCalculatedPacketSize_FollowsConnectionTypeAndWhatOverridesIt()
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "a.txt", new byte[1] } };
            UploadRun.MakePackage("packet-size.kpt", "models=VS-42UT\nfile=a.txt,UNKNOWN\npacket_size=200\n", "SERIAL.PacketSize=20\n", files);
            UploadRun.MakePackage("udp-packet-size.kpt", "models=VS-42UT\nfile=a.txt,UNKNOWN\npacket_size=200\n", "UDP.PacketSize=64\n", files);

            // Over UDP, TCP and serial at protocol version 3 the size is expected to be 150.
            // Serial at version 1 drops to 50, and USB, which the helper builds as a serial
            // connection, drops to 54.
            Assert.Equal(150, PacketSize(CONNECTION_TYPE.UDP, 3));
            Assert.Equal(150, PacketSize(CONNECTION_TYPE.TCP, 3));
            Assert.Equal(150, PacketSize(CONNECTION_TYPE.SERIAL, 3));
            Assert.Equal(50, PacketSize(CONNECTION_TYPE.SERIAL, 1));
            Assert.Equal(54, PacketSize(CONNECTION_TYPE.USB, 3));
            // WaitToUpgradeOKAfterUploading is expected to raise UDP and TCP to 512 but to leave
            // serial at 150.
            Assert.Equal(512, PacketSize(CONNECTION_TYPE.UDP, 3, x => x.WaitToUpgradeOKAfterUploading = true));
            Assert.Equal(512, PacketSize(CONNECTION_TYPE.TCP, 3, x => x.WaitToUpgradeOKAfterUploading = true));
            Assert.Equal(150, PacketSize(CONNECTION_TYPE.SERIAL, 3, x => x.WaitToUpgradeOKAfterUploading = true));
            // knetDependent with knetId 2 is expected to outweigh WaitToUpgradeOKAfterUploading,
            // giving 100 over UDP instead of 512.
            Assert.Equal(100, PacketSize(CONNECTION_TYPE.UDP, 3, x => { x.knetDependent = true; x.knetId = 2; x.WaitToUpgradeOKAfterUploading = true; }));
            // packet-size.kpt has an advanced size for SERIAL only, so TCP takes the package's
            // packet_size of 200 while serial takes 20 over that 200. Likewise,
            // udp-packet-size.kpt's UDP.PacketSize of 64 beats its own 200.
            Assert.Equal(200, PacketSize(CONNECTION_TYPE.TCP, 3, x => x.FileName = "packet-size.kpt"));
            Assert.Equal(64, PacketSize(CONNECTION_TYPE.UDP, 3, x => x.FileName = "udp-packet-size.kpt"));
            Assert.Equal(20, PacketSize(CONNECTION_TYPE.SERIAL, 3, x => x.FileName = "packet-size.kpt"));
        }

        [Fact]
        public void Upload_ChecksTheModelByFileName()
        {
            using (UploadRun run = new UploadRun())
            {
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);
                // The fpga file named for RC-6 is expected to pass for the model RC-6-EU. The
                // keyboard file named for VS-88UT is expected to be refused for VS-42UT, without
                // any #LDKB reaching the device.
                byte[] fpga = UploadRun.MakeFile("RC-6_board.fpga", 300);
                UploadRun.MakeFile("VS-88UT_keys.keyboard", 10);

                run.Uploader.connectedModelName = "RC-6-EU";
                Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload("RC-6_board.fpga").Key);
                run.Uploader.connectedModelName = "VS-42UT";
                Assert.Equal(EVENT_STATUS.GENERAL_ERROR, run.Upload("VS-88UT_keys.keyboard").Key);

                Assert.Equal(fpga, run.Stored("LDFPGA"));
                Assert.DoesNotContain(run.Device.Commands, x => x.StartsWith("#LDKB"));
            }
        }

        [Fact]
        public void IsValidFwByModel_ReadsThePackagesModels()
        {
            // The package names two models and no files, so reading it unpacks nothing. A
            // lower-case model name is expected to match VS-3232D, and a model missing from the
            // list is expected to fail.
            UploadRun.MakePackage("models.kpt", "models=VS-1616D,VS-3232D\n", null, new Dictionary<string, byte[]>());
            SolvaRio uploader = new SolvaRio { FileName = "models.kpt", WorkDirectory = "models" };

            uploader.connectedModelName = "vs-3232d";
            Assert.True(uploader.IsValidFwByModel());
            uploader.connectedModelName = "VS-6464DN";
            Assert.False(uploader.IsValidFwByModel());
        }

        [Fact]
        public void Utl_NamesModelsKeepsSettingsAndFindsDeviceFileNames()
        {
            // Matching is expected to ignore case and to cover variants such as VS-88UT-RC, while
            // each helper turns down a model of the other group.
            Assert.True(Utl.IsWaitAndHandshakeAfterUploadingDevice("vs-1616dn"));
            Assert.False(Utl.IsWaitAndHandshakeAfterUploadingDevice("VS-88UT"));
            Assert.True(Utl.IsWaitToUpgradeOKAfterUploadingDevice("VS-88UT-RC"));
            Assert.False(Utl.IsWaitToUpgradeOKAfterUploadingDevice("VS-1616D"));

            // A new GUID each run means a match can only come from this Set, not from a value an
            // earlier run left in isolated storage.
            string value = Guid.NewGuid().ToString();
            Utl.IsolatedStorageSet("setting.txt", value);
            Assert.Equal(value, Utl.IsolatedStorageGet("setting.txt"));

            // The full path has the form the kPacketReader stub builds for a package entry: work
            // folder, then kpt_temp, then entry name. Only the entry name with its subfolder is
            // expected back, and a bare name comes back unchanged.
            Assert.Equal("HTTP/index.html", Utl.GetFileNameWithDeviceSubderictory("C:\\work\\kpt_temp\\HTTP/index.html"));
            Assert.Equal("index.html", Utl.GetFileNameWithDeviceSubderictory("index.html"));
        }

        /// <summary>
        /// Any type other than UDP and TCP, USB included, gets a serial connection on /dev/null.
        /// Connect is never called, and the settings run before SetConnection, so the uploader
        /// already holds them when the connection arrives.
        /// </summary>
        private static int PacketSize(CONNECTION_TYPE type, int protocolVersion, Action<SolvaRio> set = null)
        {
            Connection connection;
            if (type == CONNECTION_TYPE.UDP)
            {
                connection = new ConnectionUDP();
                connection.addConnectionParams(new ConnectionParamsUDP { ipAddress = IPAddress.Loopback, connection_type = type });
            }
            else if (type == CONNECTION_TYPE.TCP)
            {
                connection = new ConnectionTCP();
                connection.addConnectionParams(new ConnectionParamsTCP { ipAddress = IPAddress.Loopback, connection_type = type });
            }
            else
            {
                connection = new ConnectionSerial();
                connection.addConnectionParams(new ConnectionParamsSerial { portName = "/dev/null", connection_type = type });
            }
            connection.protocol = new Protocol3000(false) { protocol_ver_mayor = protocolVersion };

            SolvaRio uploader = new SolvaRio { WorkDirectory = "packet-size" };
            set?.Invoke(uploader);
            uploader.SetConnection(connection);
            return uploader.GetCalculatedPacketSize();
        }
    }
}
