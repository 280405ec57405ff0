using System;

namespace VelbeFen.Communication
{
    /// <summary>
    /// One standard CAN frame. The members are fields so that callers can pass them as out
    /// parameters.
    /// </summary>
    public class CanPacket
    {
        public int CobId;
        public byte[] Data = new byte[8];
        public int DataLength;
    }

    /// <summary>
    /// The direction a logged frame took.
    /// </summary>
    public enum MessageTypes
    {
        Rx,
        Tx,
        AsyncRx
    }

    /// <summary>
    /// Selects which frames CanOpen keeps in its packet log.
    /// </summary>
    [Flags]
    public enum LogTypes
    {
        None = 0,
        CanRx = 1,
        CanTx = 2,
        CanAsyncRx = 4
    }

    /// <summary>
    /// One entry of the packet log: the frame, its direction and the time since Connect.
    /// </summary>
    public class CanPacketLog
    {
        public MessageTypes MsgType;
        public TimeSpan Timestamp;
        public CanPacket CanPacket = new CanPacket();
    }

    /// <summary>
    /// Carries a frame that no pending request waited for.
    /// </summary>
    public class AsyncCanRxEventArgs : EventArgs
    {
        private CanPacketLog canPacketLog;

        public AsyncCanRxEventArgs(CanPacketLog canPacketLog)
        {
            this.canPacketLog = canPacketLog;
        }

        public CanPacketLog CanPacketLog
        {
            get { return canPacketLog; }
        }
    }

    /// <summary>
    /// Carries an exception raised on the receive thread.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        private Exception exception;

        public ExceptionEventArgs(Exception exception)
        {
            this.exception = exception;
        }

        public Exception Exception
        {
            get { return exception; }
        }
    }
}
