namespace VelbeFen.Communication
{
    /// <summary>
    /// This class holds the information necessary to establish a communication with an HID-class
    /// USB device.
    /// </summary>
    public class CommUsbHidSettings : CommunicationSettingsBase
    {
        private string portName;

        /// <summary>
        /// This gets or sets the name of the serial port to use for communication.
        /// </summary>
        public string PortName
        {
            get { return portName; }
            set { portName = value; }
        }

        /// <summary>
        /// Ensures PortName is never null when the private constructor is used; the public one then
        /// overwrites it with the caller's value, which may be null.
        /// </summary>
        private CommUsbHidSettings()                   
        {
            portName = "";
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="portName">
        /// the name of the port to use for communication
        /// </param>
        public CommUsbHidSettings(string portName) : this()
        {
            this.portName = portName;
        }
    }
}
