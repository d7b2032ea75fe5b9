/*
 * Defines board identifiers, with None as zero, and a callback type that takes a byte-array
 * payload.
 */
namespace DeviceCommunication.Firmware
{
    public enum ControlBoardEnum
    {
        None,
        VapoDestDistill,
        VapoDestRobot,
        DumaThermFeeder,
    }

    public delegate void PayloadDelegate(byte[] payload);
}
