using System;

namespace VelbeFen.Communication
{
    /// <summary>
    /// A protocol that runs over a communication connection.
    /// </summary>
    public interface ITransportProtocol
    {
        /// <summary>
        /// The connection the protocol uses.
        /// </summary>
        CommunicationBase Connection { get; }
    }

    /// <summary>
    /// A CAN adapter: sends and receives standard CAN frames.
    /// </summary>
    public interface ICanTransportProtocol : ITransportProtocol, IDisposable
    {
        void Open();
        void Close();
        void SendCan(CanPacket canMsg);
        void SendCan(int cobId, byte[] data, int dataLength);
        /// <summary>
        /// Blocks until a frame has arrived.
        /// </summary>
        bool ReadCan(CanPacket canMsg);
        /// <summary>
        /// Blocks until a frame has arrived.
        /// </summary>
        bool ReadCan(out int cobId, byte[] data, out int dataLength);
    }

    /// <summary>
    /// A CAN adapter reached over TCP/IP.
    /// </summary>
    public interface ICanOverEthernetTransportProtocol : ICanTransportProtocol
    {
    }
}
