/*
 * Provides static helpers with three jobs. Two of them check case-insensitively whether a model
 * name is in one of two fixed lists. Two more write and read one string in the per-user,
 * per-assembly isolated store. The last takes the final segment of a backslash path.
 */
namespace SolvaRio
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Text;

    public class Utl
    {
        /// <summary>
        /// These are fixed model lists. The methods below compare names against them ignoring case,
        /// and a null or blank name never matches.
        /// </summary>
        private static readonly ReadOnlyCollection<string> _waitAndHandshakeAfterUploadingDeices = new ReadOnlyCollection<string>(new string[] { "VS-1616D", "VS-1616DN", "VS-1616DT", "VS-3232D", "VS-3232DN", "VS-6464DN", "VS-1616DN-EM", "VS-3232DN-EM", "VS-6464DN-EM" });
        private static readonly ReadOnlyCollection<string> _waitToUpgradeOKAfterUploadingDeices = new ReadOnlyCollection<string>(new string[] { "VS-88UT", "VS-88UT-RC" });

        public static bool IsWaitAndHandshakeAfterUploadingDevice(string modelName)
        {
            bool result = false;
            if (!string.IsNullOrWhiteSpace(modelName) && _waitAndHandshakeAfterUploadingDeices.Any(x => x.ToUpper() == modelName.ToUpper()))
            {
                result = true;
            }
            return result;
        }

        public static bool IsWaitToUpgradeOKAfterUploadingDevice(string modelName)
        {
            bool result = false;
            if (!string.IsNullOrWhiteSpace(modelName) && _waitToUpgradeOKAfterUploadingDeices.Any(x => x.ToUpper() == modelName.ToUpper()))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Replaces any existing file at path (FileMode.Create) with value followed by a line
        /// break. Failures are swallowed, so the caller gets no sign that a write was lost.
        /// </summary>
        public static void IsolatedStorageSet(string path, string value)
        {
            try
            {
                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly();
                IsolatedStorageFileStream stream = new IsolatedStorageFileStream(path, FileMode.Create, store);
                StreamWriter writer = new StreamWriter(stream);
                writer.WriteLine(value);
                writer.Flush();
                writer.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads every line and joins them without separators, so the line break added by
        /// IsolatedStorageSet is dropped and a stored "abc" reads back as "abc". A missing file is
        /// created and reads as empty, and any exception also returns an empty string.
        /// </summary>
        public static string IsolatedStorageGet(string path)
        {
            string value;
            try
            {
                StringBuilder sb = new StringBuilder();
                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly();
                IsolatedStorageFileStream stream = new IsolatedStorageFileStream(path, FileMode.OpenOrCreate, store);
                using (StreamReader reader = new StreamReader(stream))
                {
                    if (reader != null)
                    {
                        while (!reader.EndOfStream)
                        {
                            sb.Append(reader.ReadLine());
                        }
                    }
                    reader.Close();
                }
                value = sb.ToString();
            }
            catch (Exception)
            {
                value = string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Returns the last segment after a backslash, so "C:\fw\main.bin" gives "main.bin".
        /// Because empty entries are removed, a trailing backslash still yields the last nonempty
        /// segment, and a name made only of backslashes yields null. A name without a backslash is
        /// returned unchanged, and a null name throws.
        /// </summary>
        public static string GetFileNameWithDeviceSubderictory(string fileName)
        {
            string deviceFileName = fileName;
            if (fileName.Contains("\\"))
            {
                string[] pathParts = fileName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                deviceFileName = pathParts.LastOrDefault();
            }
            return deviceFileName;
        }
    }
}
