// Stands in for the device maker's kPacketRead library, which can't be had: a package's advanced parameters.
// Package format: "_advancedparams.txt" in the package's zip, lines "CONN.Key=value" (CONN one of
// SERIAL, USB, UDP, TCP) and "UploadFWAndRestart=1", as the project's design gives.
namespace kPacketRead
{
    using System.Collections.Generic;

    /// <summary>
    /// Upload parameters for one kind of connection.
    /// </summary>
    public class AdvancedParam
    {
        public int PacketSize;
        public bool IsWaitAndHandshakeAfterUploading;
        public int LoadOkTimeOutInSec;
        public int UpgradeOkTimeOutInSec;
        public int AcknowledgmentTimeOutInSec;
        public int RetryNum;
        public bool AvoidUploading;
    }

    /// <summary>
    /// The advanced parameters of a package, by kind of connection.
    /// </summary>
    public class AdvancedParamSet
    {
        public AdvancedParam SerialParam;
        public AdvancedParam UsbParam;
        public AdvancedParam UdpParam;
        public AdvancedParam TcpParam;
        public bool UploadFWAndRestart;

        /// <summary>
        /// Reads the "key=value" lines of "_advancedparams.txt".
        /// </summary>
        public AdvancedParamSet(IEnumerable<KeyValuePair<string, string>> lines)
        {
            foreach (KeyValuePair<string, string> line in lines)
            {
                if (line.Key == "UploadFWAndRestart")
                {
                    UploadFWAndRestart = line.Value == "1";
                    continue;
                }

                string[] keys = line.Key.Split('.');
                AdvancedParam param;
                switch (keys[0])
                {
                    case "SERIAL":
                        param = SerialParam = SerialParam ?? new AdvancedParam();
                        break;
                    case "USB":
                        param = UsbParam = UsbParam ?? new AdvancedParam();
                        break;
                    case "UDP":
                        param = UdpParam = UdpParam ?? new AdvancedParam();
                        break;
                    case "TCP":
                        param = TcpParam = TcpParam ?? new AdvancedParam();
                        break;
                    default:
                        continue;
                }

                bool flag = line.Value == "1" || line.Value.ToLower() == "true";
                int number;
                int.TryParse(line.Value, out number);
                switch (keys[1])
                {
                    case "PacketSize":
                        param.PacketSize = number;
                        break;
                    case "IsWaitAndHandshakeAfterUploading":
                        param.IsWaitAndHandshakeAfterUploading = flag;
                        break;
                    case "LoadOkTimeOutInSec":
                        param.LoadOkTimeOutInSec = number;
                        break;
                    case "UpgradeOkTimeOutInSec":
                        param.UpgradeOkTimeOutInSec = number;
                        break;
                    case "AcknowledgmentTimeOutInSec":
                        param.AcknowledgmentTimeOutInSec = number;
                        break;
                    case "RetryNum":
                        param.RetryNum = number;
                        break;
                    case "AvoidUploading":
                        param.AvoidUploading = flag;
                        break;
                }
            }
        }
    }
}
