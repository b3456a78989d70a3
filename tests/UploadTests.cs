namespace SolvaRio.Tests
{
    using KComm;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Xunit;
    using static SolvaRio;

    /// <summary>
    /// Uploading one file, and a package.
    /// </summary>
    public class UploadTests
    {
        [Fact]
        public void Upload_SendsOneFileAndRefusesAnotherModelsFirmware()
        {
            using (UploadRun run = new UploadRun())
            {
                run.Uploader.connectedModelName = "VS-42UT";
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);
                // The underscore in VS_42UT is expected to pass the check for VS-42UT. The file
                // named for VS-88UT is refused with GENERAL_ERROR and adds no command to the list
                // checked below.
                byte[] firmware = UploadRun.MakeFile("VS_42UT_firmware.fwh", 2000);
                byte[] linux = UploadRun.MakeFile("linux.bin", 400);
                byte[] other = UploadRun.MakeFile("notes.txt", 700);
                UploadRun.MakeFile("VS-88UT_firmware.fwh", 100);

                Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload("VS_42UT_firmware.fwh").Key);
                Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload("linux.bin").Key);
                Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload("notes.txt").Key);
                Assert.Equal(EVENT_STATUS.GENERAL_ERROR, run.Upload("VS-88UT_firmware.fwh").Key);

                Assert.Equal(firmware, run.Stored("LDFW"));
                Assert.Equal(linux, run.Stored("FCT-ARM9-LOAD"));
                Assert.Equal(other, run.Stored("notes.txt"));
                // The firmware ends with #UPGRADE, linux.bin is erased before its load, and a file
                // of no known kind goes as #LOAD with its name and size.
                Assert.Equal(new[] { "#LDFW 2000", "#UPGRADE", "#FCT-ARM9-ERASE", "#FCT-ARM9-LOAD 400", "#LOAD notes.txt,700" },
                             run.Device.Commands.Where(x => x != "#" && x != "#PROT-VER?"));

                // A file system that the device fails to format gets no file; the next upload formats it again.
                run.Uploader.ForceFormat = true;
                run.Device.FailingCommand = "format";
                Assert.Equal("Error formatting file system.", run.Upload("notes.txt").Value);
                Assert.Equal("#format", run.Device.Commands.Last());
                run.Device.FailingCommand = null;
                Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload("notes.txt").Key);
                Assert.Equal(new[] { "#format", "#LOAD notes.txt,700" }, run.Device.Commands.Where(x => x != "#" && x != "#PROT-VER?").TakeLast(2));
            }
        }

        [Fact]
        public void Upload_SendsEveryFileOfAPackageInOrderWithItsLoadCommand()
        {
            using (UploadRun run = new UploadRun())
            {
                run.Uploader.connectedModelName = "VS-1616D";
                run.Uploader.SetNewConnection("127.0.0.1", run.Device.UdpPort);
                // Padding each name to 300 characters with '*' gives every file 300 bytes of
                // different content, so each load command carries 300 and each stored copy can be
                // told apart. index.html gets 1000 bytes under a subfolder.
                Dictionary<string, byte[]> files = new[] { "VS-1616D.fwh", "main.fpga", "keys.kbd", "audio.dnt", "wing.rpkgs", "linux.img", "karaf.tar.gz", "karafs.tgz" }
                    .ToDictionary(x => x, x => Encoding.ASCII.GetBytes(x.PadRight(300, '*')));
                files["HTTP/index.html"] = Encoding.ASCII.GetBytes(new string('h', 1000));
                // KCRC(0) computes, over a file's bytes, the checksum that the LDFPGA, LDFWS, LDMF
                // and LDMFS commands are expected to carry.
                Func<string, int> crc = name => new KCRC(0).ComputeChecksum(files[name]);
                // fsformat=1 should give the leading #format and load_done=1 the closing
                // #LOAD-DONE. The erase and load lines supply the arguments 0,8,1 and
                // 300,0x20000,1 of the two ARM9 commands.
                string packet = "models=VS-1616D,VS-3232D\nfsformat=1\nload_done=1\nsleep_between_files=0\npacket_size=200\n" +
                                "file=VS-1616D.fwh,RPKG\nfile=main.fpga,FPGA\nfile=keys.kbd,KEYBOARD\nfile=audio.dnt,DANTE\nfile=wing.rpkgs,RPKGS\n" +
                                "file=linux.img,ARM9\nfile=karaf.tar.gz,KARF\nfile=karafs.tgz,KARFS\nfile=HTTP/index.html,UNKNOWN\n" +
                                "erase=linux.img,0,8,1\nload=linux.img,300,0x20000,1\n";
                // other-model.kpt lists only VS-3232D, so it fails against VS-1616D. avoid-udp.kpt
                // is the full package apart from UDP.AvoidUploading=1, which gets it refused over
                // this UDP connection.
                UploadRun.MakePackage("other-model.kpt", "models=VS-3232D\nfile=main.fpga,FPGA\n", null, files);
                UploadRun.MakePackage("avoid-udp.kpt", packet, "UDP.AvoidUploading=1\n", files);
                UploadRun.MakePackage("package.kpt", packet, null, files);

                Assert.Equal(EVENT_STATUS.GENERAL_ERROR, run.Upload("other-model.kpt").Key);
                Assert.Equal("This Firmware cannot be uploaded with this type of Connection", run.Upload("avoid-udp.kpt").Value);
                Assert.Equal(EVENT_STATUS.UPLOAD_OK, run.Upload("package.kpt").Key);

                // The commands follow the order of the file lines, and #MKDIR HTTP comes before
                // the load of HTTP/index.html.
                Assert.Equal(new[] { "#format", "#LDFW 300", "#UPGRADE", "#LDFPGA 300," + crc("main.fpga") + ",1,0", "#LDKB keys.kbd,300", "#UPGRADE",
                                     "#LDDANTE 300", "#LDFWS 300," + crc("wing.rpkgs") + ",0", "#UPGRADES", "#FCT-ARM9-ERASE 0,8,1",
                                     "#FCT-ARM9-LOAD 300,0x20000,1", "#LDMF 300," + crc("karaf.tar.gz") + ",0", "#LDMFS 300," + crc("karafs.tgz") + ",0",
                                     "#MKDIR HTTP", "#LOAD HTTP/index.html,1000", "#LOAD-DONE" },
                             run.Device.Commands.Where(x => x != "#" && x != "#PROT-VER?"));
                // index.html, the last file, takes 1000 / 200 = 5 packets at the package's
                // packet_size, and Last picks its maximum over those of the earlier files.
                Assert.Equal("5", run.Messages(EVENT_STATUS.PROGRESS_BAR_MAX).Last());
                // The names pair by position with files.Values, so they follow the order the
                // entries were added: the files in the array, then HTTP/index.html.
                foreach (var stored in new[] { "LDFW", "LDFPGA", "keys.kbd", "LDDANTE", "LDFWS", "FCT-ARM9-LOAD", "LDMF", "LDMFS", "HTTP/index.html" }
                                           .Zip(files.Values))
                {
                    Assert.Equal(stored.Second, run.Stored(stored.First));
                }
            }
        }
    }
}
