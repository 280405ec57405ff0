using System.IO.Ports;

namespace VelbeFen.Communication
{
    /// <summary>
    /// This class holds the information necessary to establish a communication over a serial
    /// port.
    /// </summary>
    public class CommSerialPortSettings : CommunicationSettingsBase
    {
        private string portName;
        private int baudRate;

        /// <summary>
        /// This gets or sets the name of the serial port to use for communication.
        /// </summary>
        public string PortName
        {
            get { return portName; }
            set { portName = value; }
        }

        /// <summary>
        /// This gets or sets the baud rate of the serial port.
        /// </summary>
        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="portName">
        /// the name of the port to use for communication
        /// </param>
        /// <param name="baudRate">
        /// the baud rate of the port
        /// </param>
        public CommSerialPortSettings(string portName, int baudRate)
        {
            this.portName = portName;
            this.baudRate = baudRate;
        }
    }

    /// <summary>
    /// A serial port connection, 8N1 without handshake, with blocking reads.
    /// </summary>
    public class CommSerialPort : CommunicationBase
    {
        private SerialPort serialPort;

        public CommSerialPort(CommSerialPortSettings settings)
        {
            serialPort = new SerialPort(settings.PortName, settings.BaudRate, Parity.None, 8, StopBits.One);
            serialPort.Handshake = Handshake.None;
        }

        public override bool IsOpen
        {
            get { return serialPort.IsOpen; }
        }

        public override void Open()
        {
            serialPort.Open();
        }

        public override void Close()
        {
            serialPort.Close();
        }

        public override void SendData(byte[] buffer, int offset, int count)
        {
            serialPort.Write(buffer, offset, count);
        }

        public override int ReadData(byte[] buffer, int offset, int count)
        {
            return serialPort.Read(buffer, offset, count);
        }

        public override void Dispose()
        {
            serialPort.Dispose();
        }
    }
}
