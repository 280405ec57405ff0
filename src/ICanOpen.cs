/*
 * Declares the operations Program calls on CanOpen. Connect takes connection settings and a CAN
 * bitrate, and Stop ends the session. In between, SDO transfers and NMT commands are addressed by
 * node id, and each awaited SDO transfer takes a timeout.
 */
using System;

namespace VelbeFen.Communication
{
    /// <summary>
    /// CANopen master functions over one CAN adapter: SDO transfers, NMT commands, raw frames and
    /// logging.
    /// </summary>
    public interface ICanOpen
    {
        event EventHandler<AsyncCanRxEventArgs> AsyncCanRx;
        event EventHandler<ExceptionEventArgs> RxError;
        event EventHandler ConnectionLost;

        /// <summary>
        /// The LogTypes flags combine, so CanRx | CanTx gives 3.
        /// </summary>
        LogTypes LogOption { get; set; }
        int PacketLogCount { get; }
        ICanTransportProtocol CanTransportProt { get; }
        CanTransportProtocolType CanProtocolType { get; }

        void EnableLogging(string logFilePath, bool addSequenceToSdoReadRequests = false);
        CanPacketLog GetNextPacketLogEntry();
        /// <summary>
        /// Fills the caller's SdoPacket instead of returning a new one.
        /// </summary>
        void CanToSdo(int cobId, byte[] data, int dataLength, SdoPacket sdoObj);
        void CanToSdo(CanPacket canPacket, SdoPacket sdoObj);
        void SendCan(int cobId, byte[] data, int dataLength);
        void Connect(CommunicationSettingsBase commSettings, int canBaudrate);
        void Stop();
        /// <summary>
        /// The value is an int, so at most four bytes. Longer data needs SegmentedSdoDl with a byte
        /// buffer.
        /// </summary>
        void SdoDl(int nodeId, int index, int subindex, int length, int value, int timeout);
        int SdoUl(int nodeId, int index, int subindex, int timeout);
        void UnattendedSdoDl(int nodeId, int index, int subindex, int length, int value);
        void UnattendedSdoUl(int nodeId, int index, int subindex);
        /// <summary>
        /// Sets length through the out parameter to the number of bytes placed in buffer.
        /// </summary>
        void SegmentedSdoUl(int nodeId, int index, int subindex, out int length, byte[] buffer, int timeout);
        void SegmentedSdoDl(int nodeId, int index, int subindex, int length, byte[] buffer, int timeout);
        void SendNmt(int nodeId, NmtCommands nmtCmd);
    }
}
