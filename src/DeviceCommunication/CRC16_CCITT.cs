/*
 * Computes CRC-16 checksums over polynomial 0x1021, most significant bit first, through a
 * 256-entry table built in the constructor. ComputeChecksum starts from InitialValue and passes
 * the work to UpdateChecksum, which can also carry a running CRC across successive buffers.
 */
using System;
using System.Text;
namespace DeviceCommunication
{
    public class CRC16_CCITT
    {
        public const ushort Polynom = 0x1021;
        private readonly UInt16[] table = new UInt16[256];
        public UInt16 InitialValue = 0;

        public CRC16_CCITT(UInt16 defaultInitialValue)
        {
            InitialValue = defaultInitialValue;

            UInt16 temp, addr;
            int i = 0;
            for (; i < table.Length; i++)
            {
                temp = 0;
                // Entry i is the CRC of byte i placed in the high byte; for i = 1, seven shifts
                // move the bit up to 0x8000 and the eighth round yields 0x1021.
                addr = (UInt16)(i << 8);
                for (int j = 0; j < 8; j++)
                {
                    if (((temp ^ addr) & 0x8000) != 0)
                    {
                        temp = (UInt16)((temp << 1) ^ Polynom);
                    }
                    else
                    {
                        temp <<= 1;
                    }

                    addr <<= 1;
                }
                table[i] = temp;
            }
        }

        public UInt16 ComputeChecksum(byte[] bytes, int offset, int length)
        {
            UInt16 crc = InitialValue;
            return UpdateChecksum(crc, bytes, offset, length);
        }

        public UInt16 ComputeChecksum(byte[] bytes)
        {
            return ComputeChecksum(bytes, 0, bytes.Length);
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            UInt16 crc = ComputeChecksum(bytes);
            // The byte order follows BitConverter.IsLittleEndian, so little-endian hosts get the
            // low byte first.
            return BitConverter.GetBytes(crc);
        }

        public UInt16 UpdateChecksum(UInt16 CheckSum, byte[] bytes, int offset, int length)
        {
            if ((offset + length) > bytes.Length)
                throw new DeviceCommunicationException("UpdateChecksum(): Parameters offset and length would exceed the buffer length!");
            // With length zero the loop is skipped and CheckSum comes back unchanged.
            for (var index = 0; index < length; ++index)
            {
                // Because & binds before ^, the index is the high byte XOR the data byte, which
                // always stays below 256.
                CheckSum = (UInt16)(unchecked((CheckSum << 8) ^ table[(CheckSum >> 8) ^ (0xff) & bytes[offset + index]]));
            }
            return CheckSum;
        }

        public UInt16 UpdateChecksum(UInt16 CheckSum, byte[] bytes)
        {
            return UpdateChecksum(CheckSum, bytes, 0, bytes.Length);
        }
    }
}
