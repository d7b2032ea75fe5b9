/*
 * Converts between byte payloads exchanged with the control board and typed data: error lists,
 * rack geometry and device status. Multi-byte values are big-endian pairs read and written through
 * Basics. Each reader or writer takes the offset at which its record starts in the payload. Index
 * errors from short payloads are swallowed, so a reader keeps what it parsed before the failure
 * and a writer keeps the bytes it already set. ErrorInfo also maintains lists of error codes and
 * turns codes into short texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace DumaThermAccess
{
    public static class Datagram
    {
        /// <summary>
        /// A payload whose first byte equals this value is what TransmitterFactory accepts as the
        /// board's reply to its probe.
        /// </summary>
        public const byte TypeOffset = 32;
        public enum Type : int
        {
            Invalid = 255,
            Status = 0,
            Command = 1,
            Query = 2,
            Error = 3
        }
        /// <summary>
        /// One error record: a code and the state byte read with it.
        /// </summary>
        public class ErrorInfo
        {
            public int Code;
            public int State;

            /// <summary>
            /// the errors List includes all errors occured since last power up,
            /// therefore contains multiple occurencies of the same error (recoverd in between)
            /// </summary>
            /// <param name="errors"></param>
            /// <param name="code"></param>
            /// <param name="state"></param>
            public static void AddTo(ICollection<ErrorInfo> errors, int code, int state)
            {
                // A null list is ignored. An entry counts as present by code alone, so a repeated
                // code with a new state is not added and the old state stays.
                if (errors != null)
                {
                    // if code does not occur already, add it to the list
                    if (!errors.Any(entry => entry.Code == code)) errors.Add(new ErrorInfo(code, state));
                }
            }


            /// <summary>
            /// Works only when the collection is a List&lt;ErrorInfo&gt;; any other collection is
            /// left unchanged. Removes the first entry with the code and ignores state.
            /// </summary>
            public static void RemoveFrom(ICollection<ErrorInfo> errors, int code, int state)
            {
                List<ErrorInfo> list = errors as List<ErrorInfo>;

                if (list == null)
                {
                    return;
                }
                try
                {
                    if(list.Count > 0)
                    {
                        int index = list.FindIndex(x => x.Code == code);
                        if (index >= 0) list.RemoveAt(index);
                    }
                    
                } catch (Exception)
                {
                    
                }
            }

            
            
            /// <summary>
            /// The record at offset is a count byte followed by that many code/state byte pairs.
            /// For example, bytes 2, 7, 1, 9, 0 give (7,1) and (9,0). The list is cleared first, so
            /// it must not be null, and a payload that ends early keeps the pairs read so far.
            /// </summary>
            public static void ReadFromPayload(ICollection<ErrorInfo> errorList, byte[] payload, ushort offset)
            {
                errorList.Clear();
                int noOfErrorsOffset = offset;
                int errorRecordOffset = noOfErrorsOffset + 1;
                try
                {
                    int noOfErrors = payload[noOfErrorsOffset];
                    int nextErrorCodeOffset = errorRecordOffset;
                    for (int i = 0; i < noOfErrors; i++)
                    {
                        errorList.Add(new ErrorInfo(payload[nextErrorCodeOffset], payload[nextErrorCodeOffset + 1]));
                        nextErrorCodeOffset += 2;
                    }
                } catch (Exception)
                {
                }
            }

            /// <summary>
            /// Replaces the contents of verbs with one text per known code, in order. Codes without
            /// a case add nothing, so verbs can be shorter than states.
            /// </summary>
            public static void MakeVerbsFrom(ICollection<string> verbs, IEnumerable<ErrorInfo> states)
            {
                verbs.Clear();
                foreach (ErrorInfo errorEntry in states)
                {
                    switch ((DUMA_FEHLER_ENUM)errorEntry.Code)
                    {
                        case DUMA_FEHLER_ENUM.UNKNOWN:
                            verbs.Add("Unknown");
                            break;
                        case DUMA_FEHLER_ENUM.ERROR_MOVE_TOP:
                            verbs.Add("X not moving");
                            break;
                        case DUMA_FEHLER_ENUM.ERROR_MOVE_BOT:
                            verbs.Add("Y not moving");
                            break;
                        case DUMA_FEHLER_ENUM.ERROR_MOTOR_TOP:
                            verbs.Add("X motor fault");
                            break;
                        case DUMA_FEHLER_ENUM.ERROR_MOTOR_BOT:
                            verbs.Add("Y motor fault");
                            break;
                        case DUMA_FEHLER_ENUM.ERROR_NO_RACK:
                            verbs.Add("No rack inserted");
                            break;
                        case DUMA_FEHLER_ENUM.ERROR_COVER_PLATE:
                            verbs.Add("Lid open");
                            break;
                        case DUMA_FEHLER_ENUM.ERROR_COM_PARAMETER:
                            verbs.Add("Serial Port");
                            break;
                        case DUMA_FEHLER_ENUM.ERROR_UNKNOWN_RACK:
                            verbs.Add("Rack type unknown");
                            break;
                    }
                }
            }

            public ErrorInfo(int code, int state)
            {
                this.Code = code;
                this.State = state;
            }
        }
        public class RackConfiguration
        {
            public short PositionStartX_Series;
            public short PositionStartY_Series;
            public short PositionStartX_Special;
            public short PositionStartY_Special;
            public short DistanceOfBoresX;
            public short DistanceOfBoresY;
            public byte SampleRowCount_Series;
            public byte SampleRowCount_Special;
            public byte SampleColCount_Series;
            public byte SampleColCount_Special;

            public RackConfiguration()
            {
                this.PositionStartX_Series = 0;
                this.PositionStartY_Series = 0;
                this.PositionStartX_Special = 0;
                this.PositionStartY_Special = 0;
                this.DistanceOfBoresX = 0;
                this.DistanceOfBoresY = 0;
                this.SampleRowCount_Series = 0;
                this.SampleRowCount_Special = 0;
                this.SampleColCount_Series = 0;
                this.SampleColCount_Special = 0;
            }

            /// <summary>
            /// Writes a 19-byte record at offset: 0-1 start X series, 2-3 bore distance Y, 4-5 bore
            /// distance X, 6-7 start X special, 8 series rows, 9 series columns, and 10-18 zero.
            /// The Y starts and the special counts are not written. Negative values keep their
            /// two's-complement bits, so -1 becomes 0xFF, 0xFF. The payload needs at least offset +
            /// 19 bytes.
            /// </summary>
            public void WriteToPayload(ref byte[] payload, ushort offset)
            {
                try
                {
                    payload[offset + 8] = this.SampleRowCount_Series;
                    payload[offset + 9] = this.SampleColCount_Series;

                    Basics.Word2Bytes((ushort)this.PositionStartX_Series, out payload[offset], out payload[offset + 1]);
                    Basics.Word2Bytes((ushort)this.PositionStartX_Special, out payload[offset + 6], out payload[offset + 7]);
                    Basics.Word2Bytes((ushort)this.DistanceOfBoresX, out payload[offset + 4], out payload[offset + 5]);
                    Basics.Word2Bytes((ushort)this.DistanceOfBoresY, out payload[offset + 2], out payload[offset + 3]);
                    payload[offset + 10] = 0;
                    payload[offset + 11] = 0;
                    payload[offset + 12] = 0;
                    payload[offset + 13] = 0;
                    payload[offset + 14] = 0;
                    payload[offset + 15] = 0;
                    payload[offset + 16] = 0;
                    payload[offset + 17] = 0;
                    payload[offset + 18] = 0;
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Device status decoded from a status payload; the constructor zeroes it through
        /// Invalidate.
        /// </summary>
        public class Status
        {
            public short PosMotorX;
            public short PosMotorY;
            public byte MotorXmoving;
            public byte MotorYmoving;
            public byte RetainerPresent;
            public byte LidClosed;
            public byte PosSeriesSample;
            public byte PosSpecialSample;
            public byte MoveAccepted;

            public Status()
            {
                this.Invalidate();
            }

            public void Invalidate()
            {
                this.PosMotorX = 0;
                this.PosMotorY = 0;
                this.MotorXmoving = 0;
                this.MotorYmoving = 0;
                this.RetainerPresent = 0;
                this.LidClosed = 0;
                this.PosSeriesSample = 0;
                this.PosSpecialSample = 0;
            }
            /// <summary>
            /// Reads at offset: 2-3 Y position and 4-5 X position as big-endian signed values, 12
            /// lid state, 13-15 retainer flags, and 16-17 motor moving flags. Each nonzero retainer
            /// byte sets bit 0, 1 or 2 in order, so bytes 1, 0, 5 give RetainerPresent 5.
            /// </summary>
            public void ReadFromPayload(byte[] payload, ushort offset)
            {
                try
                {
                    byte curByte = 1;
                    RetainerPresent = 0;
                    if (payload[offset + 13] != 0) RetainerPresent |= curByte;
                    curByte <<= 1;
                    if (payload[offset + 14] != 0) RetainerPresent |= curByte;
                    curByte <<= 1;
                    if (payload[offset + 15] != 0) RetainerPresent |= curByte;

                    LidClosed = payload[offset + 12];
                    MotorXmoving = payload[offset + 16];
                    MotorYmoving = payload[offset + 17];
                    
                    // For example, bytes 0xFF and 0xFE give 0xFFFE, which casts to -2.
                    PosMotorX = (short)Basics.Bytes2Word(payload[offset + 4], payload[offset + 5]);
                    PosMotorY = (short)Basics.Bytes2Word(payload[offset + 2], payload[offset + 3]);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
