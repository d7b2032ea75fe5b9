/*
 * Declares an internal class whose only member is an empty constructor.
 */
using System.IO.Ports;

namespace DeviceCommunication.Bootloader
{
    class DataFrame
    {
        public DataFrame()
        {
        }
    }
}
