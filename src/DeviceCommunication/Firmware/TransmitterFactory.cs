/*
 * Finds the serial port of a particular control board by probing. It lists instances of one USB
 * device under the machine's registry enumeration key and reads each instance's PortName. On each
 * port it opens a temporary Transmitter with ReceiveStatus as its handler, sends a probe payload
 * and waits for a reply that identifies the board. The first port whose reply matches the
 * requested board gets a new Transmitter wired to the caller's handler; otherwise null is
 * returned.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Threading;

namespace DeviceCommunication.Firmware
{
    public class TransmitterFactory
    {
        Transmitter _transmitter;
        ControlBoardEnum _controlBoardFound = ControlBoardEnum.None;

        /// <summary>
        /// Runs on the serial receive thread. A first payload byte equal to Datagram.TypeOffset
        /// marks the board as found; other values throw, and Transmitter catches the exception
        /// around its callback.
        /// </summary>
        private void ReceiveStatus(byte[] payLoad)
        {
            switch (payLoad[0])
            {
                case DumaThermAccess.Datagram.TypeOffset:  // Duma_Therm Status available
                    _controlBoardFound = ControlBoardEnum.DumaThermFeeder;
                    break;
                default:
                    throw new Exception(string.Format("TransmitterFactory.receiveStatus(): Unknown Command Class {0}", payLoad[0]));
            }
        }

        public Transmitter CreateTransmitter(ControlBoardEnum requiredControlBoard, PayloadDelegate standardPayloadHandler)
        {
            Transmitter returnValue = null;
            try
            {
                string[] rootKeyNames;
                string portNameStr, deviceStr;
                RegistryKey USBMainKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_04D8&PID_000A", false);
                // Without the device key no port is probed and the result is null.
                if (USBMainKey == null) return null;
                rootKeyNames = USBMainKey.GetSubKeyNames();
                foreach (string rootKeyName in rootKeyNames)
                {
                    RegistryKey USBDeviceKey = USBMainKey.OpenSubKey(rootKeyName + @"\Device Parameters", false);
                    deviceStr = "USBSER";
                    if (string.IsNullOrEmpty(deviceStr) || USBDeviceKey == null) continue;
                    portNameStr = (string)USBDeviceKey.GetValue("PortName");
                    USBDeviceKey.Close();
                    if (portNameStr != null && deviceStr.Contains("USBSER"))
                    {
                        _transmitter = new Transmitter("PortTest" + requiredControlBoard.ToString(), portNameStr, this.ReceiveStatus, false);
                        if (_transmitter.IsConnected)
                        {
                            int timeOut = 0;
                            _transmitter.ReadyForCallback = true;
                            _transmitter.SendPayload(new byte[] { 33, 255, 1 });
                            // Polls every 25 ms until ReceiveStatus reports a board, for at most
                            // 81 polls, about two seconds.
                            while ((_controlBoardFound == ControlBoardEnum.None) && timeOut <= 2000)
                            {
                                Thread.Sleep(25);
                                timeOut += 25;
                            }
                            // The probe port is closed before a new Transmitter opens the same
                            // port name.
                            _transmitter.ClosePort();
                        }
                        _transmitter = null;
                        if (_controlBoardFound == requiredControlBoard)
                        {
                            returnValue = new Transmitter(requiredControlBoard.ToString(), portNameStr, standardPayloadHandler, false);
                            break;
                        }
                    }
                }
                USBMainKey.Close();
            }
            catch (Exception)
            {
            }
            return returnValue;
        }
    }
}
