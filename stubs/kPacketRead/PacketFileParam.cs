// Stands in for the device maker's kPacketRead library, which can't be had: a package file's ARM9 parameters.
// Package format: "erase=NAME,startBlock,numberOfBlocks,memoryDevice" and
// "load=NAME,size,startAddress,memoryDevice" lines of "_packet.txt", as the project's design gives.
namespace kPacketRead
{
    /// <summary>
    /// The erase and load parameters of one file of a package.
    /// </summary>
    public class PacketFileParam
    {
        /// <summary>
        /// The path of the unpacked file, as SolvaRio sends it.
        /// </summary>
        public string FilePath;

        public string EraseStartBlock;
        public string EraseNumberOfBlocks;
        public string EraseMemoryDeviceNumber;
        public string LoadSize;
        public string LoadStartAddress;
        public string LoadMemoryDeviceNumber;

        public bool IsApplyEraseToFile(string path)
        {
            return EraseStartBlock != null && path == FilePath;
        }

        public bool IsApplyLoadToFile(string path)
        {
            return LoadSize != null && path == FilePath;
        }
    }
}
