using System;
using System.Text;
using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace VelbeFen.Communication
{
    /// <summary>
    /// An implementation of ICanTransportProtocol which communicates to an IXXAT Ethernet CAN
    /// bridge with TCP/IP and uses a subset of the proprietary IXXAT protocol.
    /// </summary>
    public class CanOverIxxatProtocol : ICanOverEthernetTransportProtocol
    {
        const int rxBufferSize = 1024;        // in bytes
        const int maxCanMsgSize = 38;         // maximum length of serial string representing CAN message
        /// <summary>
        /// Positions within "M SD1 7FF ..." as laid out in rxIxxatHeaderSize.
        /// </summary>
        const int sizePos = 4;                // start index of CAN size string in received packet
        const int cobIdPos = 6;               // start index of CAN identifier string in received packet
        const int txCobIdLength = 3;          // number of hex characters in tx CAN message identifier
        const int rxCobIdLength = 4;          // number of hex characters in rx CAN message identifier
        const int oneCanByteSize = 3;         // "XX " - hex chars per CAN message byte including a separator char
        const int rxIxxatHeaderSize = 11;     // "M SD1 7FF 00" - min. number of characters in RX message without data bytes
        const int rxIxxatTrailerSize = 2;     // "\r\n"
        const int cobIdMask = 0x7FF;          // CAN-identifier mask for all bits valid

        const string anyDataFrameHeader = "M ";     // start of any Ixxat data frame
        const string stdDataFrameHeader = "M SD";   // start of standard data frame
        const string errorStart = "E ";             // start of error frame
        const string txPacketEnd = "\r\n";          // end of TX Ethernet packet
        const string rxPacketEnd = "\r\n";          // end of RX Ethernet packet
        
        private ASCIIEncoding ascii = new ASCIIEncoding();
        byte[] rxBuffer = new byte[rxBufferSize];
        StringBuilder rxSb;
        StringBuilder txSb;
        CommTcpIp tcpIp;

        const int defaultCanBaudrate = 500;

        /// <summary>
        /// Constructor to create a protocol for CAN over Ethernet to work with the Ixxat Gateway.
        /// <para>
        /// It makes use of a CommTcpIp connection to communicate.
        /// </para>
        /// </summary>
        public CanOverIxxatProtocol()
        {
            txSb = new StringBuilder(maxCanMsgSize);
            rxSb = new StringBuilder(rxBufferSize);
            tcpIp = new CommTcpIp();
        }

        /// <summary>
        /// Constructor to create a protocol for CAN over Ethernet to work with the Ixxat Gateway.
        /// <para>
        /// It makes use of a CommTcpIp connection to communicate. Before making any
        /// connection, the specified communication settings are applied.
        /// </para>
        /// </summary>
        /// <param name="tcpIpSettings">
        /// TCP/IP settings to use for the connection
        /// </param>
        public CanOverIxxatProtocol(CommTcpIpSettings tcpIpSettings)
        {
            txSb = new StringBuilder(maxCanMsgSize);
            rxSb = new StringBuilder(rxBufferSize);
            tcpIp = new CommTcpIp(tcpIpSettings);
        }

        /// <summary>
        /// Constructor to create a protocol for CAN over Ethernet to work with the Ixxat Gateway.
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
        public CanOverIxxatProtocol(IPAddress ipAddress, int port) : this()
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
        /// This method opens the TCP/IP connection. The default CAN-bus baudrate of 500 kbit
        /// is set.
        /// </summary>
        public void Open()
        {
            tcpIp.Open();
            setCanBitrate(defaultCanBaudrate);          // default CAN bus baudrate
            initCanInterface();
        }

        /// <summary>
        /// This method opens the TCP/IP connection.
        /// </summary>
        /// <param name="canBaudrate">
        /// CAN-bus baudrate in kbit to use for communication
        /// </param>
        public void Open(int canBaudrate)
        {
            tcpIp.Open();
            setCanBitrate(canBaudrate);
            initCanInterface();
        }

        /// <summary>
        /// This method closes the TCP/IP connection.
        /// </summary>
        public void Close()
        {
            tcpIp.Close();
        }

        /// <summary>
        /// This releases all resources including the TCP port. Before it any connections are
        /// closed. Once dispose has been called the object can not be used any more - even not
        /// after a call to Open.
        /// </summary>
        public void Dispose()
        {
            tcpIp.Dispose();
            tcpIp = null;
        }

        /// <summary>
        /// This sends a standard CAN message with the specified CAN-identifier cobId over Ethernet.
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
            // A negative dataLength passes this check and is written into the frame header as-is.
            if (dataLength > data.Length || dataLength > 8)
            {
                throw new ArgumentException(strings.BadCanDataLen, "dataLength");
            }
            txSb.Length = 0;
            // The identifier is padded to three upper-case hex digits and the data length is
            // written after "SD", e.g. cobId 0x12 with one byte 0xAB gives "M SD1 012 AB\r\n".
            txSb.AppendFormat("M SD{0:d} {1:X" + txCobIdLength.ToString() + "}", dataLength, cobId);
            for (int i = 0; i < dataLength; i++)
            {
                txSb.AppendFormat(" {0:X2}", data[i]);
            }
            txSb.Append(txPacketEnd);
            string str = txSb.ToString();
            byte[] strBytes = ascii.GetBytes(str);
            int count = ascii.GetByteCount(str);
            tcpIp.SendData(strBytes, 0, count);
        }

        /// <summary>
        /// This extracts a Ixxat RX Ethernet packet from rxPacket. It searches for an RX Ethernet packet header,
        /// an RX Ethernet packet footer and a CAN frame status code. RX Ethernet packet header: "M [status-code] tttt.uuuu"
        /// where "M" is a character 'M', "[status-code]" is a character string of 3 characters (e.g. "SD1"), "tttt.uuuu"
        /// is a character string and ' ' represents a space character character. The CAN frame status code can be
        /// of value "SD" for standard frame data frame or "SR" for standard frame request frame. Other codes are to follow in
        /// future. RX Ethernet frame footer is the character string "\r\n".
        /// The warning and error status codes can not be handled.
        /// </summary>
        bool extractStdCan(StringBuilder rxPacket, out int cobId, byte[] data, out int dataLength)
        {
            bool res = false;
            int dataPos, end;
            string strDataLength;
            string rxStr = rxPacket.ToString();
            cobId = 0;
            dataLength = 0;
            do
            {
                // Only the first complete line, ending in "\r\n", is examined in each pass; a
                // partial line waits for more data.
                end = rxStr.IndexOf(rxPacketEnd);
                if (end > -1)
                {
                    // The header searches cover the first line only, so a later line waits for
                    // the next pass.
                    if (rxStr.IndexOf(anyDataFrameHeader, 0, end) > -1)
                    {
                        dataPos = rxStr.IndexOf(stdDataFrameHeader, 0, end);
                        if (dataPos > -1)
                        {
                            if (dataPos < end)
                            {
                                // Splitting the line with its "\r\n" gives header, identifier, the
                                // data bytes and one trailing part (a timestamp ending in CRLF in
                                // the gateway's format); this is why four extra parts are
                                // expected.
                                string[] rxStrParts = rxStr.Substring(dataPos, end - dataPos + rxIxxatTrailerSize).Split(' ');
                                // The single character after "SD" is the data length, so only 0 to
                                // 9 can be read; a non-digit throws a FormatException from
                                // Int32.Parse.
                                strDataLength = rxStrParts[1].Substring(2, 1);
                                dataLength = Int32.Parse(strDataLength);
                                if (dataLength >= 0 && dataLength <= 8)
                                {
                                    if (rxStrParts.Length == (4 + dataLength))
                                    {
                                        try
                                        {
                                            cobId = Convert.ToInt32(rxStrParts[2], 16) & cobIdMask;
                                        }
                                        catch (Exception ex)
                                        {
                                            rxPacket.Remove(0, end + rxIxxatTrailerSize);     // don't want to see that packet again
                                            throw new CanTransportProtocolException(strings.IxxatBadHex + " " + rxStrParts[2], ex);
                                        }
                                        if (dataLength > data.Length)
                                        {
                                            throw new ArgumentException(strings.BadBufferSize, "data");
                                        }
                                        for (int i = 0; i < dataLength; i++)
                                        {
                                            try
                                            {
                                                data[i] = (byte) Convert.ToInt32(rxStrParts[3 + i], 16);
                                            }
                                            catch (Exception ex)
                                            {
                                                rxPacket.Remove(0, end + rxIxxatTrailerSize);     // don't want to see that packet again
                                                throw new CanTransportProtocolException(strings.IxxatBadHex + " " + rxStrParts[3 + i], ex);
                                            }
                                        }
                                        // Everything up to and including this line's terminator is
                                        // dropped, including any text before the header.
                                        rxPacket.Remove(0, end + rxIxxatTrailerSize);
                                        res = true;
                                    }
                                    else
                                    {
                                        rxPacket.Remove(dataPos, end + rxIxxatTrailerSize - dataPos);     // don't want to see that packet again
                                        throw new CanTransportProtocolException(strings.IxxatPacketSize);
                                    }
                                }
                                else
                                {
                                    rxPacket.Remove(dataPos, end + rxIxxatTrailerSize - dataPos);         // don't want to see that packet again
                                    throw new CanTransportProtocolException(strings.IxxatIncorrectCanSize + String.Format(" {0:d}", dataLength));
                                }
                            }
                            else        // here end < beginning => data before beginning of packet found
                            {
                                // The first line holds no header, so it is discarded and the loop
                                // looks at the next line.
                                rxPacket.Remove(0, end + rxIxxatTrailerSize);
                            }
                        }
                        else            // find other packet types than "standard data"
                        {
                            // A frame that is not a standard data frame (for example an extended
                            // one) is removed and reported instead of returned.
                            dataPos = rxStr.IndexOf(anyDataFrameHeader);
                            string str = rxStr.Substring(dataPos, end - dataPos);
                            rxPacket.Remove(dataPos, end + rxIxxatTrailerSize - dataPos); // don't want to see that packet again
                            throw new CanTransportProtocolException(strings.IxxatExtCanMsg + " " + str);
                        }
                    }
                    else
                    {
                        dataPos = rxStr.IndexOf(errorStart);
                        if (dataPos > -1 && dataPos < end)
                        {
                            string str = rxStr.Substring(dataPos, end - dataPos);
                            rxPacket.Remove(dataPos, end + rxIxxatTrailerSize - dataPos);     // don't want to see that packet again
                            throw new CanTransportProtocolException(strings.IxxatErrorMsg + " " + str);
                        }
                        // Lines that are neither frames nor errors are discarded silently.
                        rxPacket.Remove(0, end + rxIxxatTrailerSize);
                    }
                }
                // The string copy is refreshed after every removal, since all positions are taken
                // from it.
                rxStr = rxPacket.ToString();
            } while (rxStr.IndexOf(rxPacketEnd) > -1 && !res);

            return res;
        }

        /// <summary>
        /// This waits max timeout milliseconds until a standard CAN message arrives.
        /// </summary>
        /// <param name="cobId">
        /// the received CAN message identifier
        /// </param>
        /// <param name="data">
        /// receives the 8 data bytes of the CAN message
        /// </param>
        /// <param name="dataLength">
        /// receives the number of data bytes of the CAN message
        /// </param>
        /// <returns>
        /// true if a packet of with 1 to 8 data bytes has been received. False is None arrives within
        /// the timeout time.
        /// </returns>
        bool readCan(out int cobId, byte[] data, out int dataLength)
        {
            bool res = false;
            if (data == null)
            {
                throw new ArgumentNullException();
            }
            // Frames already buffered by an earlier read are returned first.
            res = extractStdCan(rxSb, out cobId, data, out dataLength);
            if (!res)
            {
                while (!res)
                {
                    // Unlike the Horch reader, a zero-length read does not end the loop here, so
                    // this waits until a standard frame is extracted.
                    int rcvdLen = tcpIp.ReadData(rxBuffer, 0, rxBuffer.Length);
                    if (rcvdLen > 0)
                    {
                        rxSb.Append(ascii.GetString(rxBuffer, 0, rcvdLen));
                        res = extractStdCan(rxSb, out cobId, data, out dataLength);
                    }
                }
            }
            return res;
        }

        #region ICanTransportProtocol interface
        /// <summary>
        /// This sends the data bytes of the CanPacket parameter in a standard CAN
        /// message. For CanPacket.DataLength sending of only the first CanPacket.DataLength bytes
        /// of data buffer is performed. The message is sent with CAN bus identifier CanPacket.CobId.
        /// </summary>
        /// <param name="canMsg">
        /// identifier plus all data bytes to send
        /// a CAN-message.
        /// </param>
        public void SendCan(CanPacket canMsg)
        {
            sendCan(canMsg.CobId, canMsg.Data, canMsg.DataLength);
        }

        /// <summary>
        /// This sends the data bytes of the parameter in a standard CAN
        /// message. For CanPacket.DataLength sending of only the first dataLength bytes
        /// of data buffer is performed. The message is sent with on the CAN-bus with CAN bus identifier cobId.
        /// </summary>
        /// <param name="cobId">
        /// CAN-identifier for the CAN-message
        /// </param>
        /// <param name="data">
        /// data bytes to send
        /// </param>
        /// <param name="dataLength">
        /// number of data bytes to send
        /// </param>
        public void SendCan(int cobId, byte[] data, int dataLength)
        {
            sendCan(cobId, data, dataLength);
        }

        /// <summary>
        /// Waits for reception of a standard CAN message. If a message with 1 to 8 data bytes
        /// is received the method returns true.
        /// </summary>
        /// <param name="canMsg">
        /// received identifier and data bytes of the message are assigned to the object fields
        /// </param>
        /// <returns>
        /// true if the message has been received successfully, false otherwise
        /// </returns>
        public bool ReadCan(CanPacket canMsg)
        {
            return readCan(out canMsg.CobId, canMsg.Data, out canMsg.DataLength);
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
        /// true if the message has been received successfully, false otherwise
        /// </returns>
        public bool ReadCan(out int cobId, byte[] data, out int dataLength)
        {
            return readCan(out cobId, data, out dataLength);
        }
        #endregion

        /// <summary>
        /// This sends a Ixxat message to change the CAN controller's baudrate to the specified value
        /// in kbit. Default is 500 kbit.
        /// </summary>
        /// <param name="bitrate">
        /// the bitrate to use for the Ixxat CAN bus adapter
        /// </param>
        void setCanBitrate(int bitrate)
        {
            // The bitrate is given in kbit, e.g. 500 sends "c init 500\r\n".
            string str = string.Format("c init {0}" + txPacketEnd, bitrate);
            byte[] strBytes = ascii.GetBytes(str);
            tcpIp.SendData(strBytes, 0, strBytes.Length);
        }

        /// <summary>
        /// This resets the Ixxat CAN bus adapter to a clean state removing all pending messages as well
        /// as messages remaining in the CAN chip.
        /// </summary>
        void initCanInterface()
        {
            // The controller is started before the filter is disabled, and both are sent after "c
            // init".
            byte[] strBytes = ascii.GetBytes("c start" + txPacketEnd);
            tcpIp.SendData(strBytes, 0, strBytes.Length);
            strBytes = ascii.GetBytes("c filter disable" + txPacketEnd);
            tcpIp.SendData(strBytes, 0, strBytes.Length);
        }
    }
}
