/*
 * Runs one serial link to a control board. It sends payloads as framed data that asks for
 * confirmation, and parses incoming bytes with a state machine whose state persists between
 * DataReceived events, so a frame may arrive split over several reads. Bytes outside a frame are
 * gathered as plain text. Frames are checked byte by byte against their CRC, and valid payloads go
 * to PayloadReceived under PayloadReceiveLock once ReadyForCallback is set. Received frames, board
 * confirmations and plain text go to an optional text log. Protocol errors send a NAK where
 * required, abandon the rest of the current read and dump it to an ErrorBuffer file.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.IO;
using Common;
using System.Diagnostics;

namespace DeviceCommunication.Firmware
{
    public class Transmitter
    {
        /// <summary>
        /// Parser states. RecordTransNum through RecordChecksum, and ConfTransNum to ConfErrorNum,
        /// must stay consecutive because the parser advances with += 1.
        /// </summary>
        public enum ReceiveStatus
        {
            NotInRecord = 0,
            RecordTransNum = 1,
            RecordVersion = 2,
            RecordType = 3,
            RecordLength = 4,
            RecordData = 5,
            RecordEtx = 6,
            RecordChecksum = 7,
            ConfTransNum = 8,
            ConfErrorNum = 9
        };
        internal enum SendStatus
        {
            Unsent = 0,
            Sent = 1,
            Confirmed = 2,
            Answered = 3
        };
        public event PayloadDelegate PayloadReceived;
        /// <summary>
        /// Held around each PayloadReceived call; other code that locks it cannot run at the same
        /// time as a callback.
        /// </summary>
        public readonly object PayloadReceiveLock = new object();
        public readonly string Name;

        private SerialPort _serialPort;
        private StreamWriter _txtReceiveLogfile;
        private FileStream _binSendLog;
        private bool _withLogging = false;

        /// <summary>
        /// Parser state shared across DataReceived events; in the code here only the receive
        /// handler and its helpers change it.
        /// </summary>
        private ReceiveStatus _receiveStatus = ReceiveStatus.NotInRecord;
        private DataFrame.DataFrameStruct _frameBuffer;
        private DataFrame.ConfirmationStruct _confBuffer;
        /// <summary>
        /// Collects text for the log (stray bytes outside frames plus summaries of frames and
        /// confirmations); _output marks it ready to be written and cleared.
        /// </summary>
        private StringBuilder _outputStr = new StringBuilder(DataFrame.MaxPayloadLength);
        private bool _output = false;

        /// <summary>
        /// _receiveCounter counts bytes within a multi-byte field and must be reset to 0 before
        /// each field starts; _receiveChecksum is the CRC running over the current frame.
        /// </summary>
        private int _receiveCounter;
        private ushort _receiveChecksum;
        private CRC16_CCITT _crc16 = new CRC16_CCITT(0xFFFF);
        /// <summary>
        /// Until this is set, valid frames are confirmed and logged but not passed to
        /// PayloadReceived.
        /// </summary>
        public bool ReadyForCallback = false;

        /// <summary>
        /// Separate instances: only the sender's transaction number advances per frame, and the
        /// receiver's instance is used just to build confirmations.
        /// </summary>
        private DataFrame _sendDataFrame = new DataFrame();
        private DataFrame _receiveDataFrame = new DataFrame();
        private ASCIIEncoding _encoding = new ASCIIEncoding();
        
        /// <summary>
        /// Opens the port only if the system lists its name, and subscribes the handler only after
        /// a successful open. A failed open is swallowed and leaves IsConnected false; OpenPort can
        /// retry later but does not subscribe the handler.
        /// </summary>
        public Transmitter(string name, string portName, PayloadDelegate standardPayloadHandler, bool withLogfiles)
        {
            ReadyForCallback = false;
            _serialPort = new SerialPort(portName);
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
            Name = name + "_at_" + portName;
            if (withLogfiles)
            {
                // The text log is created in the working directory, named from Name and the
                // current timestamp.
                _txtReceiveLogfile = new StreamWriter(@".\Log_" + Name + SystemDateTime.StandardNowTimeStamp + ".txt");
                if (_withLogging) _binSendLog = new FileStream(string.Format(@".\SendData{0}.bin", Name), FileMode.Append);
            }
            if (SerialPort.GetPortNames().Contains(PortName))
            {
                try
                {
                    _serialPort.Open();
                    PayloadReceived += standardPayloadHandler;
                } catch (Exception) 
                {
                }
            }
        }
        
        public bool IsConnected
        { 
            get { return _serialPort.IsOpen; }
        }
        public string PortName
        {
            get { return _serialPort.PortName; }
        }

        /// <summary>
        /// Retries the open every 50 ms after a failure until it succeeds or 5 s pass, then reports
        /// whether the port ended up open.
        /// </summary>
        public bool OpenPort()
        {
            Timing openingTime = new Timing(5000);
            do
            {
                try
                {
                    _serialPort.Open();
                }
                catch
                {
                    System.Threading.Thread.Sleep(50);
                }
            } while (!_serialPort.IsOpen && !openingTime.TimeExpired);
            return _serialPort.IsOpen;
        }
        public void ClosePort()
        {
            // Cleared first so a frame completing during the close is not passed to the handler.
            ReadyForCallback = false;
            if (_txtReceiveLogfile!=null) _txtReceiveLogfile.Close();
            if (_binSendLog != null) _binSendLog.Close();
            if (_serialPort != null) _serialPort.Close();
            System.Threading.Thread.Sleep(50);
        }

        /// <summary>
        /// Assembles a big-endian 16-bit value one byte per call, using _receiveCounter, which the
        /// caller resets to 0 first: bytes 0x01 then 0x02 give 0x0102 = 258. Returns true on the
        /// second byte; a third call without a reset throws.
        /// </summary>
        private bool UInt16Received(byte aByte, ref ushort aUInt16)
        {
            switch (_receiveCounter)
            {
                case 0:
                    aUInt16 = (ushort)(aByte << 8);
                    break;
                case 1:
                    aUInt16 |= aByte;
                    break;
            }
            _receiveCounter++;
            if (_receiveCounter > 2) throw new IndexOutOfRangeException("UInt16Received(): Counter got greater than 2!");
            return _receiveCounter == 2;
        }
        /// <summary>
        /// Sends a 4-byte ACK or NAK for the frame being received. A failed write is logged and the
        /// confirmation bytes are saved to a timestamped ErrorBuffer file instead of being sent
        /// again.
        /// </summary>
        private void SendReceiveConfirmation(DataFrame.CommunicationError error, string errorMsg)
        {
            // The confirmation names the received frame by its transaction number.
            byte[] confirmationBuffer = _receiveDataFrame.EncodeConfirmation(error, _frameBuffer.TransactionNumber);
            try
            {
                _serialPort.Write(confirmationBuffer, 0, confirmationBuffer.Length);
            }
            catch (Exception e)
            {
                if (_txtReceiveLogfile != null) _txtReceiveLogfile.WriteLine("- Exception occured while sending: " + e.Message);
                FileStream errFileStream = new FileStream("ErrorBuffer" + SystemDateTime.StandardNowTimeStamp + ".bin",FileMode.Create);
                errFileStream.Write(confirmationBuffer, 0, confirmationBuffer.Length);
                errFileStream.Close();
            }
        }
        /// <summary>
        /// Reads only what is buffered now and feeds each byte through the state machine; the loop
        /// ends early when a protocol error throws.
        /// </summary>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int bufferIndex = 0;
            byte[] localBuffer = null;
            try
            {
                localBuffer = new byte[_serialPort.BytesToRead];
                // Read may return fewer bytes than BytesToRead reported, so the buffer is trimmed
                // to the count actually read.
                Array.Resize(ref localBuffer, _serialPort.Read(localBuffer, 0, localBuffer.Length));
                if (localBuffer != null)
                {
                    for (bufferIndex = 0; bufferIndex < localBuffer.Length; bufferIndex++)
                    {
                        switch (_receiveStatus)
                        {
                            // Between frames, STX starts a data frame with its CRC seeded from the
                            // STX byte, ACK or NAK starts a confirmation, and any other byte is
                            // kept as text.
                            case ReceiveStatus.NotInRecord:
                                switch (localBuffer[bufferIndex])
                                {
                                    case DataFrame.STX:
                                        _receiveChecksum = _crc16.ComputeChecksum(localBuffer, bufferIndex, 1);
                                        _receiveCounter = 0;
                                        _receiveStatus = ReceiveStatus.RecordTransNum;
                                        break;
                                    case DataFrame.ACK:
                                    case DataFrame.NAK:
                                        _receiveCounter = 0;
                                        _receiveStatus = ReceiveStatus.ConfTransNum;
                                        break;
                                    default:
                                        _outputStr.Append((char)localBuffer[bufferIndex]);
                                        break;
                                }
                                // When a frame or confirmation starts after collected text, that
                                // text is flushed to the log first so it is not mixed with the
                                // record.
                                if (_receiveStatus != ReceiveStatus.NotInRecord && _outputStr.Length > 0)
                                {
                                    _output = true;
                                }
                                break;
                            case ReceiveStatus.RecordTransNum:
                                _receiveChecksum = _crc16.UpdateChecksum(_receiveChecksum, localBuffer, bufferIndex, 1);
                                // The transaction number arrives high byte first; _receiveCounter
                                // was reset when STX was seen.
                                if (UInt16Received(localBuffer[bufferIndex], ref _frameBuffer.TransactionNumber))
                                    _receiveStatus += 1;
                                break;
                            case ReceiveStatus.RecordVersion:
                                // A wrong version gets a NAK even when no confirmation was
                                // requested, because the confirmation byte has not arrived yet.
                                if (localBuffer[bufferIndex] != DataFrame.ProtocolVersion)
                                {
                                    _receiveStatus = ReceiveStatus.NotInRecord;
                                    this.SendReceiveConfirmation(DataFrame.CommunicationError.Version, "");
                                    throw new DeviceCommunicationException("Communication protocol error: Wrong protocol version!");
                                }
                                _receiveChecksum = _crc16.UpdateChecksum(_receiveChecksum, localBuffer, bufferIndex, 1);
                                _frameBuffer.Version = localBuffer[bufferIndex];
                                _receiveStatus += 1;
                                break;
                            case ReceiveStatus.RecordType:
                                _receiveChecksum = _crc16.UpdateChecksum(_receiveChecksum, localBuffer, bufferIndex, 1);
                                _frameBuffer.ConfirmationExpected = localBuffer[bufferIndex];
                                _receiveStatus += 1;
                                break;
                            case ReceiveStatus.RecordLength:
                                _receiveChecksum = _crc16.UpdateChecksum(_receiveChecksum, localBuffer, bufferIndex, 1);
                                _frameBuffer.Length = localBuffer[bufferIndex];
                                // A zero length gives an empty payload and goes straight to ETX.
                                _frameBuffer.Payload = new byte[_frameBuffer.Length];
                                _receiveStatus = (_frameBuffer.Length > 0) ? ReceiveStatus.RecordData : ReceiveStatus.RecordEtx;
                                // Reset here so RecordData can use the counter as the payload
                                // index.
                                _receiveCounter = 0;
                                break;
                            case ReceiveStatus.RecordData:
                                _receiveChecksum = _crc16.UpdateChecksum(_receiveChecksum, localBuffer, bufferIndex, 1);
                                _frameBuffer.Payload[_receiveCounter++] = localBuffer[bufferIndex];
                                // For length 3, bytes are stored at indices 0, 1 and 2, and the
                                // state moves to RecordEtx after the third.
                                if (_receiveCounter >= _frameBuffer.Length) _receiveStatus += 1;
                                break;
                            case ReceiveStatus.RecordEtx:
                                // Any other byte at this position drops the frame; a NAK goes back
                                // only if the frame asked for confirmation.
                                if (localBuffer[bufferIndex] != DataFrame.ETX)
                                {
                                    _receiveStatus = ReceiveStatus.NotInRecord;
                                    if (_frameBuffer.ConfirmationExpected != 0) this.SendReceiveConfirmation(DataFrame.CommunicationError.Etx, "");
                                    throw new DeviceCommunicationException("Communication protocol error: No ETX at expected position!");
                                }
                                // ETX is the last byte in the CRC, matching DataFrame.EncodeData,
                                // which checksums STX through ETX.
                                _receiveChecksum = _crc16.UpdateChecksum(_receiveChecksum, localBuffer, bufferIndex, 1);
                                _receiveStatus += 1;
                                // Reset so the two checksum bytes can be assembled by
                                // UInt16Received.
                                _receiveCounter = 0;
                                break;
                            case ReceiveStatus.RecordChecksum:
                                // first byte read contains the High Byte of checksum, so start assembling there
                                if (UInt16Received(localBuffer[bufferIndex],ref _frameBuffer.Checksum))
                                {
                                    // The received CRC is compared with the one computed over STX
                                    // through ETX; the checksum bytes themselves are never fed
                                    // into it.
                                    if (_frameBuffer.Checksum != _receiveChecksum)
                                    {
                                        _receiveStatus = ReceiveStatus.NotInRecord;
                                        if (_frameBuffer.ConfirmationExpected != 0)
                                            this.SendReceiveConfirmation(DataFrame.CommunicationError.Checksum, "");
                                        throw new DeviceCommunicationException("Communication protocol error: CRC check failed!");
                                    }
                                    else
                                    {
                                        // The confirmation is sent before the callback, so the ACK
                                        // is not held back by the handler.
                                        if (_frameBuffer.ConfirmationExpected != 0)
                                            this.SendReceiveConfirmation(DataFrame.CommunicationError.None, "");
                                        // Handler exceptions are caught and written to debug
                                        // output, so parsing continues with the rest of the read.
                                        if (ReadyForCallback) {
                                            try
                                            {
                                                lock (PayloadReceiveLock)
                                                {
                                                    PayloadReceived(_frameBuffer.Payload);
                                                }
                                            } catch (Exception x) 
                                            {
                                                Debug.WriteLine("DataReceived(): Exception occured during Callback: " + x.Message);
                                            }
                                        }

                                        // The frame summary is logged whether or not a callback
                                        // ran; ASCII decoding shows bytes above 127 as '?'.
                                        _outputStr.AppendLine(DateTime.Now.ToLongTimeString() + " Uhr:");
                                        _outputStr.AppendFormat("TRX:{0} | TYP:{1} | VER:{2} | CHK:0x{3:X} | Nutzdaten: {4} | CHK nachgerechnet: 0x{5:X}",
                                            _frameBuffer.TransactionNumber,
                                            _frameBuffer.ConfirmationExpected,
                                            _frameBuffer.Version,
                                            _frameBuffer.Checksum,
                                            _encoding.GetString(_frameBuffer.Payload),
                                            _receiveChecksum
                                            );
                                        _outputStr.AppendLine("");
                                        _outputStr.AppendLine("");
                                        _output = true;
                                        _receiveStatus = ReceiveStatus.NotInRecord;
                                    }
                                }
                                break;
                            // A confirmation from the board carries the transaction number high
                            // byte first, then an error byte whose values follow
                            // DataFrame.CommunicationError.
                            case ReceiveStatus.ConfTransNum:
                                if (UInt16Received(localBuffer[bufferIndex], ref _confBuffer.TransactionNumber))
                                    _receiveStatus += 1;
                                break;
                            case ReceiveStatus.ConfErrorNum:
                                _confBuffer.ErrorNum = localBuffer[bufferIndex];
                                _outputStr.Append("Antwort von Control Board: ");
                                if (_confBuffer.ErrorNum == 0)
                                    _outputStr.AppendFormat("Befehlsdatensatz Nr. {0} fehlerfrei übertragen!",
                                        _confBuffer.TransactionNumber);
                                else
                                {
                                    _outputStr.AppendFormat("Fehler beim Befehlsdatensatz Nr. {0}: ", _confBuffer.TransactionNumber);
                                    // Known error codes get their own message; any other value is
                                    // logged with its number.
                                    switch ((DataFrame.CommunicationError)_confBuffer.ErrorNum)
                                    {
                                        case DataFrame.CommunicationError.TransactionNumber:
                                            _outputStr.Append("Fehler in der Transaktionsnummer!");
                                            break;
                                        case DataFrame.CommunicationError.Version:
                                            _outputStr.Append("Unbekannte Protokollversion!");
                                            break;
                                        case DataFrame.CommunicationError.Confirmation:
                                            _outputStr.Append("Unbekannter Bestätigungstyp!");
                                            break;
                                        case DataFrame.CommunicationError.Length:
                                            _outputStr.AppendFormat("Maximale Nutzdatenlänge überschritten ({0})!",
                                                DataFrame.MaxPayloadLength);
                                            break;
                                        case DataFrame.CommunicationError.Etx:
                                            _outputStr.Append("Protokollrahmen nicht mit ETX abgeschlossen!");
                                            break;
                                        case DataFrame.CommunicationError.Checksum:
                                            _outputStr.Append("Prüfsummenvergleich fehlgeschlagen!");
                                            break;
                                        default:
                                            _outputStr.AppendFormat("Unbekannter Fehler {0}", _confBuffer.ErrorNum);
                                            break;
                                    }
                                }
                                _outputStr.AppendLine();
                                _outputStr.AppendLine();
                                _output = true;
                                _receiveStatus = ReceiveStatus.NotInRecord;
                                break;
                        }
                        // Checked after every byte so text and record summaries reach the log as
                        // soon as they complete. The builder is emptied even when there is no log,
                        // so that text is discarded.
                        if (_output)
                        {
                            if (_txtReceiveLogfile != null) 
                            {
                                _txtReceiveLogfile.WriteLine(_outputStr);
                                _txtReceiveLogfile.Flush();
                            }
                            _outputStr.Length = 0;
                            _output = false;
                        }
                    }
                }
            }
            catch (DeviceCommunicationException ex)
            {
                // After a protocol error the parser is already back in NotInRecord, the remaining
                // bytes of this read are skipped, and the whole read is saved to a timestamped
                // ErrorBuffer file.
                if (_txtReceiveLogfile != null) _txtReceiveLogfile.WriteLine("- Exception occured while receiving at position " + bufferIndex.ToString() +": " + ex.Message);
                FileStream errFileStream = new FileStream("ErrorBuffer" + SystemDateTime.StandardNowTimeStamp + ".bin", FileMode.Create);
                errFileStream.Write(localBuffer, 0, localBuffer.Length);
                errFileStream.Close();
            }
            catch (InvalidOperationException)
            {
                // ClosePort closed the port or the log during this read; the rest of it is dropped.
            }
        }
        /// <summary>
        /// Frames the payload with a confirmation request and writes it only while the port is
        /// open; otherwise the payload is dropped without notice. Only
        /// DeviceCommunicationException, thrown for payloads over 241 bytes, is caught and logged;
        /// write failures reach the caller.
        /// </summary>
        public void SendPayload(byte[] payload)
        {
            if ((_serialPort != null) && _serialPort.IsOpen)
            {
                try
                {
                    byte[] dataFrame = _sendDataFrame.EncodeData(payload, DataFrame.ConfirmationType.WithConfirmation);
                    _serialPort.Write(dataFrame, 0, dataFrame.Length);
                    if (_withLogging)
                    {
                        _binSendLog.Write(dataFrame, 0, dataFrame.Length);
                        _binSendLog.Flush();
                    }
                }
                catch (DeviceCommunicationException ex)
                {
                    if (_txtReceiveLogfile != null) _txtReceiveLogfile.WriteLine("- Exception occured while sending: " + ex.Message);
                }
            }
        }
    }
}
