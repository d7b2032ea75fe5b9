/*
 * Builds outgoing protocol frames and confirmation replies. A frame holds STX, a big-endian
 * transaction number, the protocol version, the confirmation type, the payload length, the
 * payload, ETX and a big-endian CRC over every byte from STX through ETX. Each encoded frame uses
 * the instance's transaction number and then advances it, so frames from one instance carry
 * consecutive numbers.
 */
using System;
using Common;

namespace DeviceCommunication.Firmware
{
    internal class DataFrame
    {
        public const int ProtocolVersion = 0;
        public ushort TransactionNumberCurrent = 0;
        
        public enum ConfirmationType
        {
            None = 0,
            WithConfirmation = 1,
            WithConfirmationAndEcho = 2
        }
        public enum CommunicationError
        {
            None = 0,
            TransactionNumber = 1,
            Version = 2,
            Confirmation = 3,
            Length = 4,
            Etx = 5,
            Checksum = 6
        }
        public struct  DataFrameStruct
        {
            public ushort TransactionNumber;
            public byte Version;
            public byte ConfirmationExpected;
            public byte Length;
            public byte[] Payload;
            public ushort Checksum;
        }
        public struct ConfirmationStruct
        {
            public ushort TransactionNumber;
            public byte ErrorNum;
        }

        /// <summary>
        /// Framing bytes around the payload: STX, two transaction bytes, version, confirmation
        /// type, length, ETX and two CRC bytes, 9 in all.
        /// </summary>
        public const int DataframeSize = 9;
        /// <summary>
        /// Keeps the whole frame within 250 bytes and the length within its single byte.
        /// </summary>
        public const int MaxPayloadLength = 241;

        public const byte STX = 2;
        public const byte ETX = 3;
        public const byte ACK = 6;
        public const byte NAK = 21;

        private CRC16_CCITT CRC16 = new CRC16_CCITT(0xFFFF); 

        /// <summary>
        /// Four bytes: ACK for no error or NAK otherwise, the transaction number high byte then low
        /// byte, and the error code. Transmitter's receiver reads confirmations in the same order.
        /// </summary>
        public byte[] EncodeConfirmation(CommunicationError error, ushort transactionNumber)
        {
            return new byte[4] { 
                (error == CommunicationError.None)? ACK : NAK,
                Basics.HighWordByte(transactionNumber),
                Basics.LowWordByte(transactionNumber),
                (byte)error 
            };
        }
        public bool DecodeData(ref byte[] payLoad, byte Nextbyte)
        {
            return false;
        }
        public byte[] EncodeData(byte[] payLoad, ConfirmationType confirmation)
        {
            if (payLoad.Length > MaxPayloadLength) throw new DeviceCommunicationException("Dataframe payload size greater than " + MaxPayloadLength.ToString() + " Bytes!");

            byte[] buf = new byte[DataframeSize + payLoad.Length];
            buf[0] = STX;
            buf[1] = Basics.HighWordByte(this.TransactionNumberCurrent);
            buf[2] = Basics.LowWordByte(this.TransactionNumberCurrent);
            buf[3] = ProtocolVersion;
            buf[4] = (byte)confirmation;
            buf[5] = (byte)payLoad.Length;
            int ndx = 6;
            foreach (byte dataByte in payLoad)
            {
                buf[ndx++] = dataByte;
            }
            buf[ndx] = ETX;
            // With a 3-byte payload the buffer is 12 bytes, ETX sits at index 9, the CRC covers
            // indices 0 to 9 and is stored at 10 and 11.
            ushort checkSum = this.CRC16.ComputeChecksum(buf, 0, ndx+1);
            buf[ndx+1] = Basics.HighWordByte(checkSum);
            buf[ndx+2] = Basics.LowWordByte(checkSum);
            // Advanced only after a successful encode; it wraps from 65535 to 0.
            this.TransactionNumberCurrent += 1;
            return buf;
        }
    }
}
