using System;
using System.Linq;

namespace Common
{
    /// <summary>
    /// All word helpers use big-endian order: high byte first.
    /// </summary>
    public static class Basics
    {
        public static byte[] CombinedByteArray(byte[] source1, byte[] source2)
        {
            byte[] combinedByteArray = new byte[source1.Count() + source2.Count()];
            Array.Copy(source1, 0, combinedByteArray, 0, source1.Count());
            Array.Copy(source2, 0, combinedByteArray, source1.Count(), source2.Count());
            return combinedByteArray;
        }
        
        /// <summary>
        /// convert 2 bytes to an uint16
        /// </summary>
        /// <param name="highByte">most significant part of word</param>
        /// <param name="lowByte">least significant part of word</param>
        /// <returns>the ushort value</returns>
        public static ushort Bytes2Word(byte highByte, byte lowByte)
        {
            // Example: 0x12, 0x34 gives 0x1234 (4660).
            return (ushort)((highByte << 8) + lowByte);
        }
        /// <summary>
        /// convert uint16 to 2 bytes
        /// </summary>
        /// <param name="word">the uint16 value</param>
        /// <param name="highByte">most significant part</param>
        /// <param name="lowByte">least significant part</param>
        public static void Word2Bytes(ushort word, out byte highByte, out byte lowByte)
        {
            highByte = (byte)((word & 0xFF00) >> 8);
            lowByte = (byte)(word & 0x00FF);
        }
        public static byte HighWordByte(ushort aUshort)
        {
            return (byte)((aUshort & 0xFF00) >> 8);
        }
        public static byte LowWordByte(ushort aUshort)
        {
            return (byte)(aUshort & 0x00FF);
        }
    }
}
