/*
 * Defines an exception hierarchy with TransportProtocolException as the base for protocol
 * failures, and CanTransportProtocolException and BufferOverflowException derived from it; each
 * type offers the usual three constructors.
 */
using System;

namespace VelbeFen.Communication
{
    /// <summary>
    /// Thrown by the CAN protocol parsers when a received line is malformed or reports an error, so
    /// catching TransportProtocolException also covers it.
    /// </summary>
    public class CanTransportProtocolException : TransportProtocolException
    {
        public CanTransportProtocolException()
        {
        }

        public CanTransportProtocolException(string message) : base(message)
        {
        }

        public CanTransportProtocolException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class TransportProtocolException : Exception
    {
        public TransportProtocolException()
        {
        }

        public TransportProtocolException(string message) : base(message)
        {
        }

        public TransportProtocolException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class BufferOverflowException : TransportProtocolException
    {
        public BufferOverflowException()
        {
        }

        public BufferOverflowException(string message) : base(message)
        {
        }

        public BufferOverflowException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
