using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace VelbeFen.Communication
{
    /// <summary>
    /// An implementation of ICanTransportProtocol over TCP/IP to use
    /// with the Horch serial-to-CAN gateway.
    /// </summary>
    public class CanOverHorchProtocol : ICanOverEthernetTransportProtocol
    {
        /// <summary>
        /// The receive text buffer starts with this capacity but grows as needed; the raw socket
        /// buffer is a separate 1024-byte array.
        /// </summary>
        const int rxBufferSize = 5012;        // in bytes
        const int cobIdMask = 0x7FF;          // CAN-identifier mask for all bits valid
        const int maxCanMsgSize = 38;         // maximum length of serial string representing CAN message
        const int timestampLength = 19;       // "ttt.ttt " - length of the timestamp at receive
        const int cobIdPartLength = 10;       // "ID=XXXXXXXX" - length of CAN-identifier part at receive
        private ASCIIEncoding ascii = new ASCIIEncoding();
        /// <summary>
        /// Each ReadData call takes at most 1024 bytes; longer bursts arrive over several calls and
        /// are joined in rxSb.
        /// </summary>
        byte[] rxBuffer = new byte[1024];
        StringBuilder rxSb;
        StringBuilder txSb;
        CommTcpIp tcpIp;

        const int defaultCanBaudrate = 500;

        /// <summary>
        /// Constructor to create a protocol for CAN over TCP/IP to work with the Horch
        /// serial-to-CAN gateway in transparent mode.
        /// <para>
        /// It makes use of a CommTcpIp connection to communicate.
        /// </para>
        /// </summary>
        public CanOverHorchProtocol()
        {
            txSb = new StringBuilder(maxCanMsgSize);
            rxSb = new StringBuilder(rxBufferSize);
			tcpIp = new CommTcpIp();
        }

        /// <summary>
        /// Constructor to create a protocol for CAN over TCP/IP to work with the Horch
        /// serial-to-CAN gateway in transparent mode.
        /// <para>
        /// It makes use of a CommTcpIp connection to communicate. Before making any
        /// connection, the specified communication settings are applied.
        /// </para>
        /// </summary>
        /// <param name="tcpIpSettings">
        /// TCP/IP settings to use for the connection
        /// </param>
		public CanOverHorchProtocol(CommTcpIpSettings tcpIpSettings)
        {
            txSb = new StringBuilder(maxCanMsgSize);
            rxSb = new StringBuilder(rxBufferSize);
            tcpIp = new CommTcpIp(tcpIpSettings);
        }

        /// <summary>
        /// Constructor to create a protocol for CAN over TCP/IP to work with the Horch
        /// serial-to-CAN gateway in transparent mode.
        /// <para>
        /// It makes use of a CommTcpIp connection to communicate. The specified IP-address
        /// and port are assigned.
        /// </para>
        /// </summary>
        /// <param name="ipAddress">
        /// IP-address to connect to
        /// </param>
        /// <param name="port">
        /// port at the IP-address
        /// </param>
        public CanOverHorchProtocol(IPAddress ipAddress, int port) : this()
        {
            tcpIp.IPAddress = ipAddress;
			tcpIp.Port = port;
        }
		
        #region ITransportProtocol interface
        CommunicationBase ITransportProtocol.Connection
        {
            get { return tcpIp; }
        }

        /// <summary>
        /// Returns a reference to the used CommTcpIp communication object.
        /// </summary>
        public CommTcpIp Connection
        {
            get { return tcpIp; }
        }
        #endregion
		
        /// <summary>
        /// Sends a CanPacket standard CAN message.
        /// </summary>
        /// <param name="cobId">
        /// CAN-identifier of the standard message
        /// </param>
        /// <param name="data">
        /// array of data bytes to send
        /// </param>
        /// <param name="dataLength">
        /// the number of data bytes to send
        /// </param>
		void sendCan(int cobId, byte[] data, int dataLength)
        {
            if (data == null)
            {
                throw new ArgumentNullException();
            }
            // A negative dataLength passes this check and sends a frame with no data bytes.
            if (dataLength > data.Length || dataLength > 8)
            {
                throw new ArgumentException(strings.BadCanDataLen, "dataLength");
            }
            txSb.Length = 0;
            // The identifier is written as lower-case hex without padding and without masking,
            // e.g. cobId 0x123 with bytes 01 02 gives "w 0x123 0x01 0x02 \n".
            txSb.AppendFormat("w 0x{0:x} ", cobId);
            for (int i = 0; i < dataLength; i++)
            {
                txSb.AppendFormat("0x{0:x2} ", data[i]);
            }
            txSb.Append("\n");
            string str = txSb.ToString();
			byte[] strBytes = ascii.GetBytes(str);
            int count = ascii.GetByteCount(str);
            tcpIp.SendData(strBytes, 0, count);
        }

        /// <summary>
        /// Extracts a standard CAN message from the text in rxPacket. If a packet is
        /// found, it is removed from rxPacket.
        /// </summary>
        /// <param name="rxPacket">
        /// a string builder from which to extract a standard CAN message
        /// </param>
        /// <param name="cobId">
        /// the CAN-identifier part of the message
        /// </param>
        /// <param name="data">
        /// receives any data bytes that are in the message
        /// </param>
        /// <param name="dataLength">
        /// receives the number of data bytes that are in the message
        /// </param>
        /// <returns>
        /// true if a packet with format "[ttt.mmm] ID=XXXXXXXX BE SD {0-8} {00 ... FF}"
        /// is found in the rxPacket, false otherwise
        /// </returns>
        bool extractStdCan(StringBuilder rxPacket, out int cobId, byte[] data, out int dataLength)
        {
            bool res = false;
            string rxStr = rxPacket.ToString();
            cobId = 0;
            dataLength = 0;
            // The ": sD :" marker anchors the parse; the identifier and data positions are both
            // counted from it, so a change in the gateway's spacing shifts every field.
            int pos = rxStr.IndexOf(": sD :");      // no timestamp, end of identifier, classic CAN standard frame
            int errStart = rxStr.IndexOf("ERROR:");
			if (pos > -1 && (errStart == -1 || errStart > pos))     // an error line before the frame goes first
            {
                int end = rxStr.IndexOf("\r\n", pos);
				if (end > -1)
                {
                    // The identifier part is assumed to end one character before the marker, so
                    // start points at "ID=" only when the line has exactly that layout.
                    int start = pos - 1 - cobIdPartLength;     // to the "ID=" part
                    if (start > -1)
                    {
                        try
                        {
                            // Only three hex characters are read from the identifier field, enough
                            // for the 11-bit standard range that the mask keeps.
                            int cobIdStartPos = start + 7;      // to point to the hex CAN-identifier in the string
                            if (cobIdStartPos > -1 && cobIdStartPos < end)
                            {
                                string cobIdStr = rxStr.Substring(cobIdStartPos, 3);
                                try
                                {
                                    cobId = Convert.ToInt32(cobIdStr, 16) & cobIdMask;
                                }
                                catch (Exception ex)
                                {
                                    throw new CanTransportProtocolException(strings.HorchBadHex + " " + cobIdStr, ex);
                                }
                                // Data bytes start seven characters after the marker and are read
                                // as two hex digits every three characters, e.g. "01 02 " gives
                                // two bytes.
                                int dataPos = pos + 7;              // to the start of the first data byte "0x"
                                dataLength = 0;
                                while (dataPos < end)   // get all data bytes out of rxStr
                                {
                                    // A ninth data byte is rejected even when the caller's buffer
                                    // is larger.
                                    if (dataLength + 1 > 8)     // more that 8 data bytes?
                                    {
                                        throw new CanTransportProtocolException(strings.HorchTooMuchCanBytes);
                                    }
                                    if (dataLength + 1 <= data.Length)
                                    {
                                        string dataStr = rxStr.Substring(dataPos, 2);
                                        try
                                        {
                                            data[dataLength] = (byte) Convert.ToInt32(dataStr, 16);
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new CanTransportProtocolException(strings.HorchBadHex + " " + dataStr, ex);
                                        }
                                        dataLength++;
                                        dataPos += 3;
                                    }
                                    else
                                    {
                                        throw new ArgumentException(strings.BadBufferSize, "data");
                                    }
                                }
                                res = true;
                            }
                            else    // did not find '1x? 8x? ID=' string start pos. of ID
                            {
                                throw new CanTransportProtocolException(strings.HorchCobIdNotFound);
                            }
                        }
                        finally
                        {
                            // Runs whether parsing succeeded or threw, so a bad line is dropped
                            // from the buffer and never parsed again, together with any other
                            // text before it; the two extra characters remove the "\r\n".
                            rxPacket.Remove(0, end + 2);
                        }
                    }
                    else    // start pos is < 0
                    {
                        throw new CanTransportProtocolException(strings.HorchStartPosInvalid);
                    }
                }
            }
            else    // find other packet types than "standard data"
            {
                if (errStart != -1 && rxStr.IndexOf("\n", errStart) != -1)     // a partial line waits for more data
                {
                    int errEnd = rxStr.IndexOf("\n", errStart);
                    // The seven skipped characters are "ERROR:" and the space after it; the reason
                    // text stops before the newline.
                    string reason = rxStr.Substring(errStart + 7, errEnd - errStart - 7);       // excluding CR
                    // The newline itself stays in the buffer after the error line is removed.
                    rxPacket.Remove(errStart, errEnd - errStart);
                    throw new CanTransportProtocolException(strings.HorchErrorRx + " " + reason);
                }
            }

            return res;
        }

        /// <summary>
        /// Waits for reception of a standard (non-extended) CAN message.
        /// </summary>
        /// <param name="cobId">
        /// the received CAN-identifier
        /// </param>
        /// <param name="data">
        /// received data bytes of the message
        /// </param>
        /// <param name="dataLength">
        /// the number of received data bytes
        /// </param>
        /// <returns>
        /// true if the message has been received successfully
        /// </returns>
        bool readCan(out int cobId, byte[] data, out int dataLength)
        {
            bool res = false;
            if (data == null)
            {
                throw new ArgumentNullException();
            }
            // Frames already buffered by an earlier read are returned first without touching the
            // socket.
            if (!extractStdCan(rxSb, out cobId, data, out dataLength))
            {
                while (!res)
                {
                    // Blocks until data arrives; a zero-length read is taken as the peer closing
                    // the connection.
                    int rcvdLen = tcpIp.ReadData(rxBuffer, 0, rxBuffer.Length);
                    if (rcvdLen > 0)
                    {
                        rxSb.Append(ascii.GetString(rxBuffer, 0, rcvdLen));
                        res = extractStdCan(rxSb, out cobId, data, out dataLength);
                    }
                    else
                    {
                        tcpIp.Close();
                        throw new CanTransportProtocolException("TCP connection closed remotely");
                    }
                }
            }

            // Reaching this line means a frame was extracted, so the result is always true.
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
        /// This sends the command to set the baudrate of the Horch CAN bus adapter to the
        /// specified legal value.
        /// </summary>
        /// <param name="bitrate">
        /// the bitrate to use for the Horch CAN bus adapter
        /// </param>
        void setCanBitrate(int bitrate)
        {
            string str = String.Format("b {0}\n", bitrate);
    		byte[] strBytes = ascii.GetBytes(str);
            int count = ascii.GetByteCount(str);
            tcpIp.SendData(strBytes, 0, count);
        }

        /// <summary>
        /// This resets the Horch CAN bus adapter to a clean state of transmitter, receiver, CAN-identifier standard,
        /// CAN baudrate 120 kbit.
        /// </summary>
        void initCanInterface()
        {
            // Sent before the bitrate command in Open, since the reset sets 120 kbit; the order of
            // the two commands is kept the same in both Open overloads.
            string str = "ThR\n";
			byte[] strBytes = ascii.GetBytes(str);
            int count = ascii.GetByteCount(str);
            tcpIp.SendData(strBytes, 0, count);
        }
		
        /// <summary>
        /// This method opens the standard protocol. The bitrate is set to the default CAN bus bitrate of 500 kbit.
        /// </summary>
        public void Open()
        {
            // The connection must be open before the bitrate and reset commands can be sent.
            tcpIp.Open();
            initCanInterface();
            setCanBitrate(defaultCanBaudrate);          // default CAN bus baudrate
        }
        
        /// <summary>
        /// This method opens the standard protocol.
        /// </summary>
        /// <param name="canBaudrate">
        /// CAN-bus baudrate in kbit
        /// </param>
        public void Open(int canBaudrate)
        {
            tcpIp.Open();
            initCanInterface();
            setCanBitrate(canBaudrate);
        }

        /// <summary>
        /// This closes the protocol.
        /// </summary>
        public void Close()
        {
            tcpIp.Close();
        }

        /// <summary>
        /// This releases all resources that can be released after close. Once Dispose has
        /// been called, the object can not be used any more - even not after a call to Open.
        /// </summary>
        public void Dispose()
        {
            tcpIp.Dispose();
            // Later calls on this object fail with a null reference because the connection is
            // cleared here.
            tcpIp = null;
        }

        #endregion
    }
}
