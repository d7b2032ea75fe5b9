using System;

namespace DeviceCommunication {
    /// <summary>
    /// Custom application exception for this feeder application.
    /// </summary>
    public class DeviceCommunicationException : ApplicationException {
        /// <summary>
        /// A constructor for this exception while also setting a message.
        /// </summary>
        public DeviceCommunicationException() : base("My default message.") {

        }

        /// <summary>
        /// A constructor for a custom exception wit the original throwing
        /// being passed as a parameter.
        /// </summary>
        /// <param name="e">System.Exception e gets the original
        /// exception thrown in the prompting method.</param>
        public DeviceCommunicationException(Exception e)
            : base("My default message.", e) {

        }

        /// <summary>
        /// The exception with message and original throwing.
        /// </summary>
        /// <param name="message">The default message.</param>
        /// <param name="e">System.Exception e gets the original
        /// exception thrown in the prompting method.</param>
        public DeviceCommunicationException(String message, Exception e)
            : base(message, e) {

        }

        /// <summary>
        /// The exception with just message.
        /// </summary>
        /// <param name="message">The default message neatly displayed.</param>
        public DeviceCommunicationException(String message)
            : base(message) {

        }
    }
}
