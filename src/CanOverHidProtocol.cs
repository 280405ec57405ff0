using System;
using System.Text;

namespace VelbeFen.Communication
{
    /// <summary>
    /// An implementation of ICanTransportProtocol for a USB HID CAN adapter of the USBtin kind,
    /// which speaks ASCII commands ended by '\r'. A frame is 't', three hex digits of COB-ID, one
    /// digit of data length and two hex digits a data byte.
    /// </summary>
    public class CanOverHidProtocol : ICanTransportProtocol
    {
        const int cobIdMask = 0x7FF;          // CAN-identifier mask for all bits valid
        const char cmdEnd = '\r';             // end of every command and reply
        const char errorReply = '\a';         // BEL: the adapter refused a command
        static readonly char[] lineEnds = { cmdEnd, errorReply };
        const int defaultCanBaudrate = 500;
        /// <summary>
        /// The CAN bitrates in kbit that the S command selects, in the order of its digit.
        /// </summary>
        static readonly int[] canBaudrates = { 10, 20, 50, 100, 125, 250, 500, 800, 1000 };
        private ASCIIEncoding ascii = new ASCIIEncoding();
        byte[] rxBuffer = new byte[1024];
        StringBuilder rxSb = new StringBuilder();
        StringBuilder txSb = new StringBuilder();
        CommUsbHid usbHid;

        /// <summary>
        /// Constructor to create a protocol for CAN over a USB HID adapter.
        /// </summary>
        /// <param name="usbHidSettings">
        /// settings naming the HID device to use
        /// </param>
        public CanOverHidProtocol(CommUsbHidSettings usbHidSettings)
        {
            usbHid = new CommUsbHid(usbHidSettings);
        }

        #region ITransportProtocol interface
        CommunicationBase ITransportProtocol.Connection
        {
            get { return usbHid; }
        }

        /// <summary>
        /// Returns a reference to the used CommUsbHid communication object.
        /// </summary>
        public CommUsbHid Connection
        {
            get { return usbHid; }
        }
        #endregion

        void sendCommand(string command)
        {
            byte[] strBytes = ascii.GetBytes(command + cmdEnd);
            usbHid.SendData(strBytes, 0, strBytes.Length);
        }

        /// <summary>
        /// Sends a standard CAN message, e.g. "t60184000100000000000\r".
        /// </summary>
        void sendCan(int cobId, byte[] data, int dataLength)
        {
            if (data == null)
            {
                throw new ArgumentNullException();
            }
            if (dataLength > data.Length || dataLength > 8)
            {
                throw new ArgumentException(strings.BadCanDataLen, "dataLength");
            }
            txSb.Length = 0;
            txSb.AppendFormat("t{0:X3}{1:d}", cobId & cobIdMask, dataLength);
            for (int i = 0; i < dataLength; i++)
            {
                txSb.AppendFormat("{0:X2}", data[i]);
            }
            sendCommand(txSb.ToString());
        }

        /// <summary>
        /// Extracts a standard CAN message from rxPacket and removes the lines it has read. The
        /// adapter's replies "\r" and "z\r" are skipped; a BEL reply throws.
        /// </summary>
        bool extractStdCan(StringBuilder rxPacket, out int cobId, byte[] data, out int dataLength)
        {
            cobId = 0;
            dataLength = 0;
            string rxStr = rxPacket.ToString();
            int end;
            while ((end = rxStr.IndexOfAny(lineEnds)) > -1)
            {
                rxPacket.Remove(0, end + 1);
                if (rxStr[end] == errorReply)
                {
                    throw new CanTransportProtocolException(strings.HidErrorReply);
                }
                string line = rxStr.Substring(0, end);
                rxStr = rxPacket.ToString();
                if (line.Length >= 5 && line[0] == 't')
                {
                    cobId = Convert.ToInt32(line.Substring(1, 3), 16) & cobIdMask;
                    dataLength = Convert.ToInt32(line.Substring(4, 1), 16);
                    if (dataLength > data.Length)
                    {
                        throw new ArgumentException(strings.BadBufferSize, "data");
                    }
                    for (int i = 0; i < dataLength; i++)
                    {
                        data[i] = Convert.ToByte(line.Substring(5 + 2 * i, 2), 16);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits for reception of a standard CAN message.
        /// </summary>
        bool readCan(out int cobId, byte[] data, out int dataLength)
        {
            if (data == null)
            {
                throw new ArgumentNullException();
            }
            while (!extractStdCan(rxSb, out cobId, data, out dataLength))
            {
                int rcvdLen = usbHid.ReadData(rxBuffer, 0, rxBuffer.Length);
                rxSb.Append(ascii.GetString(rxBuffer, 0, rcvdLen));
            }
            return true;
        }

        #region ICanTransportProtocol interface
        public void SendCan(CanPacket canMsg)
        {
            sendCan(canMsg.CobId, canMsg.Data, canMsg.DataLength);
        }

        public void SendCan(int cobId, byte[] data, int dataLength)
        {
            sendCan(cobId, data, dataLength);
        }

        public bool ReadCan(CanPacket canMsg)
        {
            return readCan(out canMsg.CobId, canMsg.Data, out canMsg.DataLength);
        }

        public bool ReadCan(out int cobId, byte[] data, out int dataLength)
        {
            return readCan(out cobId, data, out dataLength);
        }

        /// <summary>
        /// This opens the adapter with the default CAN bus bitrate of 500 kbit.
        /// </summary>
        public void Open()
        {
            Open(defaultCanBaudrate);
        }

        /// <summary>
        /// This opens the device, closes the CAN channel, sets the bitrate and opens the channel.
        /// </summary>
        /// <param name="canBaudrate">
        /// CAN-bus baudrate in kbit: 10, 20, 50, 100, 125, 250, 500, 800 or 1000
        /// </param>
        public void Open(int canBaudrate)
        {
            int rateIndex = Array.IndexOf(canBaudrates, canBaudrate);
            if (rateIndex < 0)
            {
                throw new ArgumentException(strings.HidBadBaudrate, "canBaudrate");
            }
            usbHid.Open();
            sendCommand("C");
            sendCommand("S" + rateIndex.ToString());
            sendCommand("O");
        }

        /// <summary>
        /// This closes the protocol.
        /// </summary>
        public void Close()
        {
            usbHid.Close();
        }

        /// <summary>
        /// This releases all resources. Once Dispose has been called, the object can not be used
        /// any more.
        /// </summary>
        public void Dispose()
        {
            usbHid.Dispose();
            usbHid = null;
        }
        #endregion
    }
}
