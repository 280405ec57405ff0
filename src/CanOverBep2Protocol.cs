using System;
using System.Collections.Generic;

namespace VelbeFen.Communication
{
    /// <summary>
    /// An implementation of ICanTransportProtocol over a serial port to use with the Bep2 CAN
    /// adapter. Each frame travels as 0x02, COB-ID high byte, COB-ID low byte, DLC, the data
    /// bytes and 0x03. The adapter keeps its own CAN bitrate.
    /// </summary>
    public class CanOverBep2Protocol : ICanTransportProtocol
    {
        const byte frameStart = 0x02;         // first byte of every frame
        const byte frameEnd = 0x03;           // last byte of every frame
        const int frameOverhead = 5;          // start, two COB-ID bytes, DLC and end
        const int cobIdMask = 0x7FF;          // CAN-identifier mask for all bits valid
        byte[] rxBuffer = new byte[1024];
        byte[] txBuffer = new byte[8 + frameOverhead];
        List<byte> rxBytes = new List<byte>();
        CommSerialPort serialPort;

        /// <summary>
        /// Constructor to create a protocol for CAN over the serial port of a Bep2 adapter.
        /// </summary>
        /// <param name="serialPortSettings">
        /// serial port settings to use for the connection
        /// </param>
        public CanOverBep2Protocol(CommSerialPortSettings serialPortSettings)
        {
            serialPort = new CommSerialPort(serialPortSettings);
        }

        #region ITransportProtocol interface
        CommunicationBase ITransportProtocol.Connection
        {
            get { return serialPort; }
        }

        /// <summary>
        /// Returns a reference to the used CommSerialPort communication object.
        /// </summary>
        public CommSerialPort Connection
        {
            get { return serialPort; }
        }
        #endregion

        /// <summary>
        /// Sends a standard CAN message as one binary frame.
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
            txBuffer[0] = frameStart;
            txBuffer[1] = (byte)((cobId >> 8) & 0xff);
            txBuffer[2] = (byte)(cobId & 0xff);
            txBuffer[3] = (byte)dataLength;
            Array.Copy(data, 0, txBuffer, 4, dataLength);
            txBuffer[4 + dataLength] = frameEnd;
            serialPort.SendData(txBuffer, 0, dataLength + frameOverhead);
        }

        /// <summary>
        /// Extracts a frame from rxPacket and removes it. Bytes before a start byte are dropped; a
        /// candidate with a DLC above 8 or without the end byte loses its start byte and the search
        /// goes on.
        /// </summary>
        /// <returns>
        /// true if a whole frame was found, false if more bytes are needed
        /// </returns>
        bool extractStdCan(List<byte> rxPacket, out int cobId, byte[] data, out int dataLength)
        {
            cobId = 0;
            dataLength = 0;
            while (true)
            {
                int start = rxPacket.IndexOf(frameStart);
                if (start < 0)
                {
                    rxPacket.Clear();
                    return false;
                }
                rxPacket.RemoveRange(0, start);
                if (rxPacket.Count < 4)
                {
                    return false;
                }
                int dlc = rxPacket[3];
                if (dlc <= 8)
                {
                    if (rxPacket.Count < dlc + frameOverhead)
                    {
                        return false;
                    }
                    if (rxPacket[dlc + 4] == frameEnd)
                    {
                        if (dlc > data.Length)
                        {
                            rxPacket.RemoveRange(0, dlc + frameOverhead);
                            throw new ArgumentException(strings.BadBufferSize, "data");
                        }
                        cobId = (rxPacket[1] << 8 | rxPacket[2]) & cobIdMask;
                        rxPacket.CopyTo(4, data, 0, dlc);
                        dataLength = dlc;
                        rxPacket.RemoveRange(0, dlc + frameOverhead);
                        return true;
                    }
                }
                rxPacket.RemoveAt(0);
            }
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
            while (!extractStdCan(rxBytes, out cobId, data, out dataLength))
            {
                int rcvdLen = serialPort.ReadData(rxBuffer, 0, rxBuffer.Length);
                for (int i = 0; i < rcvdLen; i++)
                {
                    rxBytes.Add(rxBuffer[i]);
                }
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
        /// This opens the serial port.
        /// </summary>
        public void Open()
        {
            serialPort.Open();
        }

        /// <summary>
        /// This closes the protocol.
        /// </summary>
        public void Close()
        {
            serialPort.Close();
        }

        /// <summary>
        /// This releases all resources. Once Dispose has been called, the object can not be used
        /// any more.
        /// </summary>
        public void Dispose()
        {
            serialPort.Dispose();
            serialPort = null;
        }
        #endregion
    }
}
