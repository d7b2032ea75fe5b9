using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Common;
using DeviceCommunication;
using DeviceCommunication.Firmware;
using Xunit;

namespace DumaThermAccess.Tests
{
    public class DeviceCommunicationTests
    {
        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int close(int fd);

        [Fact]
        public void TransmitterHandsOnEachFrameReadFromItsPortAnEmptyOneToo()
        {
            // The board's side is the master of a pseudo terminal; the transmitter opens its slave.
            int board = posix_openpt(0x102);
            Assert.True(board >= 0 && grantpt(board) == 0 && unlockpt(board) == 0);
            Transmitter transmitter = new Transmitter("Test", Marshal.PtrToStringAnsi(ptsname(board)), payload => { }, false);
            List<byte[]> payloads = new List<byte[]>();
            try
            {
                Assert.True(transmitter.OpenPort());
                transmitter.PayloadReceived += payload => { lock (payloads) payloads.Add(payload); };
                transmitter.ReadyForCallback = true;
                DataFrame frame = new DataFrame();
                byte[] frames = Basics.CombinedByteArray(frame.EncodeData(new byte[0], DataFrame.ConfirmationType.None),
                                                         frame.EncodeData(new byte[] { 0x20, 1, 2 }, DataFrame.ConfirmationType.None));
                write(board, frames, (IntPtr)frames.Length);
                Assert.True(Polling.Until(() => { lock (payloads) return payloads.Count == 2; }));
                Assert.Equal(new[] { new byte[0], new byte[] { 0x20, 1, 2 } }, payloads);
            }
            finally
            {
                transmitter.ClosePort();
                close(board);
            }
        }

        [Fact]
        public void NoFeederIsFoundWithoutTheRegistryAndAMissingPortSendsNothing()
        {
            Assert.Null(new TransmitterFactory().CreateTransmitter(ControlBoardEnum.DumaThermFeeder, payload => { }));
            Transmitter transmitter = new Transmitter("Test", "COM99", payload => { }, false);
            Assert.False(transmitter.IsConnected);
            // Writing to the closed port would throw.
            transmitter.SendPayload(new byte[] { 0x21, (byte)DUMA_ENUM.STOP });
        }

        [Fact]
        public void Crc16GivesTheCcittCheckValueChainsAndRefusesToReadPastTheBuffer()
        {
            CRC16_CCITT crc = new CRC16_CCITT(0xFFFF);
            byte[] first = Encoding.ASCII.GetBytes("1234");
            byte[] second = Encoding.ASCII.GetBytes("56789");
            Assert.Equal(0x29B1, crc.ComputeChecksum(Basics.CombinedByteArray(first, second)));
            Assert.Equal(0x29B1, crc.UpdateChecksum(crc.UpdateChecksum(0xFFFF, first), second));
            Assert.Throws<DeviceCommunicationException>(() => crc.ComputeChecksum(second, 3, 3));
        }

        [Fact]
        public void DataFrameLaysOutTheFrameAndNumbersTheTransactions()
        {
            DataFrame frame = new DataFrame();
            byte[] encoded = frame.EncodeData(new byte[] { 0x21, 0x40 }, DataFrame.ConfirmationType.WithConfirmation);
            ushort checksum = new CRC16_CCITT(0xFFFF).ComputeChecksum(encoded, 0, 9);
            Assert.Equal(new byte[] { 2, 0, 0, 0, 1, 2, 0x21, 0x40, 3, Basics.HighWordByte(checksum), Basics.LowWordByte(checksum) }, encoded);
            Assert.Equal(new byte[] { 2, 0, 1, 0, 0, 0, 3 }, frame.EncodeData(new byte[0], DataFrame.ConfirmationType.None).Take(7));
            Assert.Throws<DeviceCommunicationException>(() => frame.EncodeData(new byte[DataFrame.MaxPayloadLength + 1], DataFrame.ConfirmationType.None));
        }

        [Fact]
        public void ConfirmationIsAckOnlyWithoutError()
        {
            DataFrame frame = new DataFrame();
            Assert.Equal(new byte[] { 6, 1, 7, 0 }, frame.EncodeConfirmation(DataFrame.CommunicationError.None, 0x0107));
            Assert.Equal(new byte[] { 0x15, 0, 7, 6 }, frame.EncodeConfirmation(DataFrame.CommunicationError.Checksum, 7));
        }
    }
}
