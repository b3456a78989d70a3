namespace SolvaRio.Tests
{
    using KComm.Connections;
    using KComm.Parameters;
    using KComm.Protocols;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Threading;
    using Xunit;
    using static SolvaRio;

    /// <summary>
    /// Opening, handing in and closing connections, and the refusals.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void SetNewConnection_OpensUdpAndSendsStop()
        {
            using (UploadRun run = new UploadRun())
            {
                // With the third argument true, the expected record is #STOP alone.
                // CloseConnection_SendsUpgradeAndReset calls SetNewConnection without that
                // argument, and its expected record has no #STOP.
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort, true);

                Assert.Equal(new[] { "#STOP" }, run.Device.Commands);
            }
        }

        [Fact]
        public void SetConnection_UploadsOverTheCallersTcpAndSerialConnections()
        {
            using (UploadRun run = new UploadRun())
            {
                ConnectionTCP tcp = new ConnectionTCP();
                tcp.addConnectionParams(new ConnectionParamsTCP { ipAddress = IPAddress.Loopback, port = run.Device.TcpPort, connection_type = CONNECTION_TYPE.TCP });
                // TCP is expected to settle at 150-byte packets and the serial line at 50. These
                // are the sizes RuleTests expects for TCP at protocol version 3 and for serial at
                // version 1.
                AssertUploads(run, tcp, "over-tcp.txt", 150);

                // A pty linked to the device's TCP port is a serial line.
                string tty = Path.Combine(run.Folder, "tty");
                using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + tty + " tcp:127.0.0.1:" + run.Device.TcpPort))
                {
                    // socat makes the link a moment after it starts, so the test waits up to ten
                    // seconds for the link to exist before opening the serial connection.
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(tty), TimeSpan.FromSeconds(10)));
                    ConnectionSerial serial = new ConnectionSerial();
                    serial.addConnectionParams(new ConnectionParamsSerial { portName = tty, connection_type = CONNECTION_TYPE.SERIAL });
                    AssertUploads(run, serial, "over-serial.txt", 50);
                    // Disposing a Process does not end it, so socat is killed here; otherwise it
                    // would outlive the test.
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void CloseConnection_SendsUpgradeAndReset()
        {
            using (UploadRun run = new UploadRun())
            {
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);
                run.Uploader.CloseConnection(true, true);
                run.Uploader.knetDependent = true;
                // knetId 3 is expected as the two-digit address prefix "#03@" on both close
                // commands, and the record then ends with one unaddressed #RESET.
                run.Uploader.knetId = 3;
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);
                run.Uploader.CloseConnection(true, true);

                Assert.Equal(new[] { "#UPGRADE", "#RESET", "#03@UPGRADE", "#03@RESET", "#RESET" }, run.Device.Commands);
            }
        }

        [Fact]
        public void Upload_RefusesWithoutUnitOrAnsweringDevice()
        {
            using (UploadRun run = new UploadRun())
            {
                UploadRun.MakeFile("refused.txt", 10);
                // No connection has been opened yet, and with unitConnected false the upload is
                // expected to be refused as NO_CONNECTION.
                run.Uploader.unitConnected = false;
                Assert.Equal(EVENT_STATUS.NO_CONNECTION, run.Upload("refused.txt").Key);

                run.Device.Dispose();
                run.Uploader.unitConnected = true;
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);
                Assert.Equal(EVENT_STATUS.CONNECTION_LOST, run.Upload("refused.txt").Key);
                Assert.Empty(run.Device.Commands);
            }
        }

        /// <summary>
        /// The connection gets its protocol before Connect and is connected before SetConnection,
        /// so SolvaRio receives it already open. PacketSize is read after the upload to see the
        /// size the connection settled on.
        /// </summary>
        private static void AssertUploads(UploadRun run, Connection connection, string fileName, int packetSize)
        {
            connection.protocol = new Protocol3000(false);
            connection.Connect();
            run.Uploader.SetConnection(connection);
            byte[] data = UploadRun.MakeFile(fileName, 1000);

            Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload(fileName).Key);
            Assert.Equal(data, run.Stored(fileName));
            Assert.Equal(packetSize, connection.PacketSize);
        }
    }
}
