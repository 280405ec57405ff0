using System;

namespace VelbeFen.Communication
{
    /// <summary>
    /// Base of the settings of every connection type.
    /// </summary>
    public abstract class CommunicationSettingsBase
    {
    }

    /// <summary>
    /// A byte connection to an adapter: a TCP/IP socket, a serial port or a HID device file.
    /// </summary>
    public abstract class CommunicationBase : IDisposable
    {
        /// <summary>
        /// True between a successful Open and Close, or until the peer ends the connection.
        /// </summary>
        public abstract bool IsOpen { get; }

        public abstract void Open();

        public abstract void Close();

        public abstract void SendData(byte[] buffer, int offset, int count);

        /// <summary>
        /// Blocks until at least one byte has come and returns the number of bytes read.
        /// </summary>
        public abstract int ReadData(byte[] buffer, int offset, int count);

        /// <summary>
        /// Closes the connection and releases its resources.
        /// </summary>
        public virtual void Dispose()
        {
            Close();
        }
    }
}
