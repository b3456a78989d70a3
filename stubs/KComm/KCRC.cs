// Stands in for the device maker's KComm library, which can't be had: the CRC that file packets carry.
namespace KComm
{
    /// <summary>
    /// CRC-16, polynomial 0x1021.
    /// </summary>
    public class KCRC
    {
        private const int POLYNOMIAL = 0x1021;

        private readonly int _initial;
        private int _crc;

        public KCRC(int initial)
        {
            _initial = initial;
            _crc = initial;
        }

        /// <summary>
        /// Starts a new checksum.
        /// </summary>
        public void initCrc()
        {
            _crc = _initial;
        }

        /// <summary>
        /// Adds the bytes to the checksum and returns it.
        /// </summary>
        public int ComputeChecksum(byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                _crc ^= b << 8;
                for (int i = 0; i < 8; i++)
                {
                    _crc = (_crc & 0x8000) != 0 ? (_crc << 1) ^ POLYNOMIAL : _crc << 1;
                }
                _crc &= 0xFFFF;
            }
            return _crc;
        }
    }
}
