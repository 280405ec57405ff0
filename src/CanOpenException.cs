using System;

namespace VelbeFen.Communication
{
    /// <summary>
    /// Raised when a CANopen transfer fails; the more specific exceptions derive from it.
    /// </summary>
    public class CanOpenException : Exception
    {
        public CanOpenException()
        {
        }

        public CanOpenException(string message) : base(message)
        {
        }

        public CanOpenException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Raised when the device does not answer within the timeout.
    /// </summary>
    public class CanOpenTimeoutException : CanOpenException
    {
        public CanOpenTimeoutException()
        {
        }

        public CanOpenTimeoutException(string message) : base(message)
        {
        }

        public CanOpenTimeoutException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Raised when the device answers with a command specifier that the transfer does not expect.
    /// </summary>
    public class CmdSpecifierException : CanOpenException
    {
        public CmdSpecifierException()
        {
        }

        public CmdSpecifierException(string message) : base(message)
        {
        }

        public CmdSpecifierException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Raised when the device aborts an SDO transfer; AbortCode holds the CiA 301 abort code.
    /// </summary>
    public class SdoAbortException : CanOpenException
    {
        private uint abortCode;

        public SdoAbortException()
        {
        }

        public SdoAbortException(string message) : base(message)
        {
        }

        public SdoAbortException(string message, Exception inner) : base(message, inner)
        {
        }

        public SdoAbortException(string message, uint abortCode) : base(message)
        {
            this.abortCode = abortCode;
        }

        public uint AbortCode
        {
            get { return abortCode; }
        }
    }
}
