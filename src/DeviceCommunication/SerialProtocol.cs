using System.IO.Ports;

namespace DeviceCommunication
{
    /// <summary>
    /// ASCII control codes used to delimit and acknowledge serial frames.
    /// </summary>
    public static class SerialProtocol
    {
        public const byte SOH = 0x01; /*start-of-header*/
        public const byte STX = 0x02; /*start-of-text*/
        public const byte ETX = 0x03; /*end-of-text*/
        public const byte EOT = 0x04; /*end-of-transmission*/
        public const byte ACK = 0x06; /*acknowledge*/

        /// <summary>
        /// In its standard use, DLE marks the next byte as data, so control values can appear
        /// inside a payload.
        /// </summary>
        public const byte DLE = 0x10; /*data link escape*/
        public const byte NAK = 0x15; /*negative acknowledge*/
    }
}
