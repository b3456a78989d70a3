// Stands in for the device maker's kPacketRead library, which can't be had: the reader of upload packages.
// Package format: a zip archive (.kpt) holding its files, a text file "_packet.txt" and optionally
// "_advancedparams.txt", both of "key=value" lines, as the project's design gives.
namespace kPacketRead
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    /// <summary>
    /// Reads a multi-file upload package and unpacks its files.
    /// </summary>
    public class kPacketReader
    {
        #region Enums

        /// <summary>
        /// Kinds of file that a device loads.
        /// </summary>
        public enum FileType
        {
            UNKNOWN,
            MULTIPLE,
            RPKG,
            FPGA,
            KEYBOARD,
            DANTE,
            RPKGS,
            ARM9,
            KARF,
            KARFS,
        }

        #endregion Enums

        #region Public Properties

        public string workDirectory;
        public int fileCount;
        public string[] files;
        public string[] types;
        public bool fsformat;
        public bool IsLoadDoneSend;
        public int SleepBetweenFilesTimeSec = -1;
        public string packet_size;
        public AdvancedParamSet AdvancedParamSet;
        public List<PacketFileParam> PacketFileParamList = new List<PacketFileParam>();

        #endregion Public Properties

        #region Objects

        private string[] _models = new string[0];

        #endregion Objects

        #region Contructor

        /// <summary>
        /// Opens the package, reads its text files and unpacks every file it names.
        /// </summary>
        /// <param name="fileName">Package file.</param>
        /// <param name="workDirectory">Folder under which the files are unpacked.</param>
        public kPacketReader(string fileName, string workDirectory)
        {
            this.workDirectory = workDirectory;
            List<string> fileNames = new List<string>();
            List<string> fileTypes = new List<string>();

            using (ZipArchive zip = ZipFile.OpenRead(fileName))
            {
                foreach (KeyValuePair<string, string> line in ReadLines(zip, "_packet.txt"))
                {
                    string[] values = line.Value.Split(',').Select(x => x.Trim()).ToArray();
                    switch (line.Key)
                    {
                        case "models":
                            _models = values;
                            break;
                        case "file":
                            fileNames.Add(values[0]);
                            fileTypes.Add(values[1]);
                            break;
                        case "fsformat":
                            fsformat = line.Value == "1";
                            break;
                        case "load_done":
                            IsLoadDoneSend = line.Value == "1";
                            break;
                        case "sleep_between_files":
                            SleepBetweenFilesTimeSec = int.Parse(line.Value);
                            break;
                        case "packet_size":
                            packet_size = line.Value;
                            break;
                        case "erase":
                            PacketFileParam erase = GetPacketFileParam(values[0]);
                            erase.EraseStartBlock = values[1];
                            erase.EraseNumberOfBlocks = values[2];
                            erase.EraseMemoryDeviceNumber = values[3];
                            break;
                        case "load":
                            PacketFileParam load = GetPacketFileParam(values[0]);
                            load.LoadSize = values[1];
                            load.LoadStartAddress = values[2];
                            load.LoadMemoryDeviceNumber = values[3];
                            break;
                    }
                }

                if (zip.GetEntry("_advancedparams.txt") != null)
                {
                    AdvancedParamSet = new AdvancedParamSet(ReadLines(zip, "_advancedparams.txt"));
                }

                foreach (string name in fileNames)
                {
                    string path = GetFilePath(name);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    zip.GetEntry(name).ExtractToFile(path, true);
                }
            }

            files = fileNames.ToArray();
            types = fileTypes.ToArray();
            fileCount = files.Length;
        }

        #endregion Contructor

        #region Public Methods

        /// <summary>
        /// Whether the package is made for the model, case aside.
        /// </summary>
        public bool checkModel(string model)
        {
            return _models.Any(x => string.Equals(x, model, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The type of a file by its extension.
        /// </summary>
        public static FileType GetFileType(string fileName)
        {
            string name = fileName.ToLowerInvariant();
            if (name.EndsWith(".kpt"))
                return FileType.MULTIPLE;
            if (name.EndsWith(".fwh"))
                return FileType.RPKG;
            if (name.EndsWith(".bin"))
                return FileType.ARM9;
            if (name.EndsWith(".tar.gz"))
                return FileType.KARF;
            return FileTypeFromString(Path.GetExtension(name).TrimStart('.'));
        }

        /// <summary>
        /// The type that the text names, else UNKNOWN.
        /// </summary>
        public static FileType FileTypeFromString(string text)
        {
            FileType type;
            return Enum.TryParse(text, true, out type) && Enum.IsDefined(typeof(FileType), type) ? type : FileType.UNKNOWN;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// The path of an unpacked file, as SolvaRio builds it.
        /// </summary>
        private string GetFilePath(string name)
        {
            return workDirectory.TrimEnd('\\') + "\\kpt_temp\\" + name;
        }

        private PacketFileParam GetPacketFileParam(string name)
        {
            string path = GetFilePath(name);
            PacketFileParam param = PacketFileParamList.FirstOrDefault(x => x.FilePath == path);
            if (param == null)
            {
                param = new PacketFileParam { FilePath = path };
                PacketFileParamList.Add(param);
            }
            return param;
        }

        private static IEnumerable<KeyValuePair<string, string>> ReadLines(ZipArchive zip, string entryName)
        {
            List<KeyValuePair<string, string>> lines = new List<KeyValuePair<string, string>>();
            using (StreamReader reader = new StreamReader(zip.GetEntry(entryName).Open()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int index = line.IndexOf('=');
                    if (index > 0)
                    {
                        lines.Add(new KeyValuePair<string, string>(line.Substring(0, index).Trim(), line.Substring(index + 1).Trim()));
                    }
                }
            }
            return lines;
        }

        #endregion Private Methods
    }
}
