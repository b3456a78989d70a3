namespace SolvaRio.Tests
{
    using Device;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using static SolvaRio;

    /// <summary>
    /// A host program's part: a device stand-in on free ports, SolvaRio and the events it raises.
    /// </summary>
    internal sealed class UploadRun : IDisposable
    {
        /// <summary>
        /// These are the statuses that end an upload, successful or not. The handler sets _ended on
        /// any of them, and Upload picks its result among them.
        /// </summary>
        private static readonly EVENT_STATUS[] ENDS = { EVENT_STATUS.UPLOAD_OK, EVENT_STATUS.UPLOAD_OK_NO_RESET, EVENT_STATUS.UPLOAD_ERROR,
            EVENT_STATUS.UPLOAD_CANCEL, EVENT_STATUS.CONNECTION_LOST, EVENT_STATUS.NO_CONNECTION, EVENT_STATUS.GENERAL_ERROR };

        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();

        /// <summary>
        /// A GUID in the name keeps runs apart, so different runs do not share device or work
        /// files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "solvario-" + Guid.NewGuid().ToString("N"));
        public readonly DeviceStandIn Device;
        public readonly SolvaRio Uploader = new SolvaRio();
        public readonly List<KeyValuePair<EVENT_STATUS, string>> Events = new List<KeyValuePair<EVENT_STATUS, string>>();

        public UploadRun(int memArch = 1)
        {
            Device = new DeviceStandIn(Path.Combine(Folder, "device"), 0, 0, memArch);
            Uploader.WorkDirectory = Path.Combine(Folder, "work");
            Uploader.e_eventHasOcurred += (status, message) =>
            {
                // The lock is shared with the readers below, since the uploader may raise events
                // on another thread while a test reads the list.
                lock (Events)
                {
                    Events.Add(new KeyValuePair<EVENT_STATUS, string>(status, message));
                }
                if (ENDS.Contains(status))
                {
                    _ended.Set();
                }
            };
        }

        /// <summary>
        /// Uploads the file and returns the event that ends the upload.
        /// </summary>
        public KeyValuePair<EVENT_STATUS, string> Upload(string fileName)
        {
            // The event is reset first; otherwise the ending of the previous upload on the same
            // run would let Wait return at once.
            _ended.Reset();
            Uploader.FileName = fileName;
            Uploader.Upload();
            // After 120 seconds the wait gives up with a TimeoutException, so a stuck upload fails
            // the test instead of hanging it.
            if (!_ended.Wait(TimeSpan.FromSeconds(120)))
            {
                throw new TimeoutException("The upload did not end");
            }
            lock (Events)
            {
                // Events gathers every upload of the run, so the last ending event is the one for
                // this upload.
                return Events.Last(x => ENDS.Contains(x.Key));
            }
        }

        /// <summary>
        /// The messages of every event of this status.
        /// </summary>
        public string[] Messages(EVENT_STATUS status)
        {
            lock (Events)
            {
                return Events.Where(x => x.Key == status).Select(x => x.Value).ToArray();
            }
        }

        public byte[] Stored(string name)
        {
            return File.ReadAllBytes(Path.Combine(Device.Folder, name));
        }

        /// <summary>
        /// Random bytes in a file of the working folder, named as the library wants it on Linux.
        /// </summary>
        public static byte[] MakeFile(string name, int size)
        {
            // Each call makes fresh random bytes, so a stored copy can only match if this very
            // content arrived.
            byte[] data = new byte[size];
            new Random().NextBytes(data);
            // A relative name lands in the current directory, outside Folder, so these files stay
            // after Dispose.
            File.WriteAllBytes(name, data);
            return data;
        }

        /// <summary>
        /// A package in the working folder, with its files and text files.
        /// </summary>
        public static void MakePackage(string name, string packet, string advancedParams, Dictionary<string, byte[]> files)
        {
            // File.Create overwrites an older package of the same name, and disposing the archive
            // writes its directory and closes the file.
            using (ZipArchive zip = new ZipArchive(File.Create(name), ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, byte[]> file in files)
                {
                    using (Stream stream = zip.CreateEntry(file.Key).Open())
                    {
                        stream.Write(file.Value, 0, file.Value.Length);
                    }
                }
                Write(zip, "_packet.txt", packet);
                if (advancedParams != null)
                {
                    Write(zip, "_advancedparams.txt", advancedParams);
                }
            }
        }

        public void Dispose()
        {
            Device.Dispose();
            Directory.Delete(Folder, true);
        }

        private static void Write(ZipArchive zip, string entryName, string text)
        {
            // Disposing the writer flushes the text and closes the entry. In Create mode
            // ZipArchive lets only one entry be open at a time, so this entry must be closed
            // before the next one is made.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
            {
                writer.Write(text);
            }
        }
    }
}
