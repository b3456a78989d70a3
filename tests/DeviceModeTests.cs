/*
 * Checks the upload orders and endings that depend on four things: the device's model, its
 * memory-architecture answer, a package's advanced parameters and knet addressing. Each test opens
 * a UDP connection to a fresh UploadRun and uploads a file or package made in the current
 * directory. It then compares the device's recorded commands, the ending status, the
 * PROGRESS_BAR_MAX messages or the stored bytes. The model flags are taken from Utl and set on the
 * uploader before connecting.
 */
namespace SolvaRio.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;
    using static SolvaRio;

    /// <summary>
    /// The ways of uploading that a device or a package asks for.
    /// </summary>
    public class DeviceModeTests
    {
        [Fact]
        public void Upload_SendsFirmwareFirstAndRestartsOnlyWhenMemArchIsZero()
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "page.html", new byte[300] }, { "VS-1616D.fwh", new byte[500] } };
            // UploadFWAndRestart=1 in the advanced parameters is what lets the firmware jump ahead
            // of page.html, which the file lines list first.
            UploadRun.MakePackage("firmware-first.kpt", "models=VS-1616D\nfile=page.html,UNKNOWN\nfile=VS-1616D.fwh,RPKG\nsleep_between_files=0\n",
                                  "UploadFWAndRestart=1\n", files);
            // For memArch 0 the firmware goes first, followed by #UPGRADE, #RESET and a bare "#"
            // before the page. For memArch 1 the file-line order holds and no #RESET is sent.
            string[][] expected =
            {
                new[] { "#MEM-ARCH?", "#LDFW 500", "#UPGRADE", "#RESET", "#", "#LOAD page.html,300" },
                new[] { "#MEM-ARCH?", "#LOAD page.html,300", "#LDFW 500", "#UPGRADE" },
            };

            for (int memArch = 0; memArch <= 1; memArch++)
            {
                using (UploadRun run = new UploadRun(memArch))
                {
                    run.Uploader.connectedModelName = "VS-1616D";
                    run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);

                    Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload("firmware-first.kpt").Key);
                    // Skip(2) drops the two commands recorded on opening, so the comparison starts
                    // at #MEM-ARCH?.
                    Assert.Equal(expected[memArch], run.Device.Commands.Skip(2));
                }
            }
        }

        [Fact]
        public void Upload_WaitsAndHandshakesForModelOrPackage()
        {
            using (UploadRun run = new UploadRun())
            {
                // Utl names VS-1616D as a model that waits and handshakes, so the single file is
                // expected to end as UPLOAD_OK_NO_RESET rather than UPLOAD_OK.
                run.Uploader.WaitAndHandshakeAfterUploadingByModel = Utl.IsWaitAndHandshakeAfterUploadingDevice("VS-1616D");
                run.Uploader.connectedModelName = "VS-1616D";
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);
                byte[] data = UploadRun.MakeFile("handshake.html", 400);

                Assert.Equal(EVENT_STATUS.UPLOAD_OK_NO_RESET, run.Upload("handshake.html").Key);
                Assert.Equal(data, run.Stored("handshake.html"));
            }

            using (UploadRun run = new UploadRun())
            {
                // Here no model flag is set, and Utl does not name VS-42UT as such a model. The
                // package's UDP.IsWaitAndHandshakeAfterUploading=1 alone is expected to give the
                // same ending.
                UploadRun.MakePackage("handshake.kpt", "models=VS-42UT\nfile=handshake-page.html,UNKNOWN\nsleep_between_files=0\n",
                                      "UDP.IsWaitAndHandshakeAfterUploading=1\n", new Dictionary<string, byte[]> { { "handshake-page.html", new byte[200] } });
                run.Uploader.connectedModelName = "VS-42UT";
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);

                Assert.Equal(EVENT_STATUS.UPLOAD_OK_NO_RESET, run.Upload("handshake.kpt").Key);
            }
        }

        [Fact]
        public void Upload_WaitsForUpgradeOkWith512BytePackets()
        {
            using (UploadRun run = new UploadRun())
            {
                run.Uploader.WaitToUpgradeOKAfterUploading = Utl.IsWaitToUpgradeOKAfterUploadingDevice("VS-88UT");
                run.Uploader.connectedModelName = "VS-88UT";
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);
                // At 512-byte packets, 1500 bytes take three packets (512 + 512 + 476), which is
                // the "3" that PROGRESS_BAR_MAX is expected to report.
                byte[] data = UploadRun.MakeFile("VS-88UT_upgrade.fwh", 1500);

                Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload("VS-88UT_upgrade.fwh").Key);
                // Distinct lets the maximum be reported more than once, as long as every report
                // says 3.
                Assert.Equal(new[] { "3" }, run.Messages(EVENT_STATUS.PROGRESS_BAR_MAX).Distinct());
                Assert.Equal(data, run.Stored("LDFW"));
                Assert.Equal("#UPGRADE", run.Device.Commands.Last());
            }
        }

        [Fact]
        public void Upload_AddressesKnetDeviceByIdInSmallPackets()
        {
            using (UploadRun run = new UploadRun())
            {
                run.Uploader.knetDependent = true;
                run.Uploader.knetId = 2;
                run.Uploader.connectedModelName = "VS-42UT";
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);
                // 250 bytes in three packets fits a size of 100 (100 + 100 + 50), the size
                // RuleTests expects over UDP when knetDependent is set.
                byte[] data = UploadRun.MakeFile("VS-42UT_knet.fwh", 250);

                Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload("VS-42UT_knet.fwh").Key);
                // knetId 2 is expected as the "#02@" prefix on the firmware commands, while the
                // opening commands stay unaddressed.
                Assert.Equal(new[] { "#", "#PROT-VER?", "#STOP", "#02@LDFW 250", "#02@UPGRADE" }, run.Device.Commands);
                Assert.Equal(new[] { "3" }, run.Messages(EVENT_STATUS.PROGRESS_BAR_MAX).Distinct());
                Assert.Equal(data, run.Stored("LDFW"));
            }
        }
    }
}
