/*
 * Wraps a HID device file in a FileStream. Whether the stream field is null is the open state that
 * IsOpen, Close, SendData and ReadData all check. Each write is flushed at once.
 */
using System;
using System.IO;

namespace VelbeFen.Communication
{
    /// <summary>
    /// A connection to a HID-class USB device through its device file (on Linux /dev/hidrawN),
    /// opened for reading and writing.
    /// </summary>
    public class CommUsbHid : CommunicationBase
    {
        private string portName;
        private FileStream stream;

        public CommUsbHid(CommUsbHidSettings settings)
        {
            portName = settings.PortName;
        }

        public override bool IsOpen
        {
            get { return stream != null; }
        }

        public override void Open()
        {
            // A buffer size of 1 turns off FileStream's own buffering. FileShare.ReadWrite lets
            // other handles open the same file.
            stream = new FileStream(portName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public override void Close()
        {
            // Clears the field before closing, so a second Close finds null and does nothing.
            FileStream s = stream;
            stream = null;
            if (s != null)
            {
                s.Close();
            }
        }

        public override void SendData(byte[] buffer, int offset, int count)
        {
            if (stream == null)
            {
                throw new InvalidOperationException("The HID device is not open.");
            }
            stream.Write(buffer, offset, count);
            stream.Flush();
        }

        public override int ReadData(byte[] buffer, int offset, int count)
        {
            // Copies the field into a local, so a Close on another thread between the check and
            // Read cannot make the call dereference null.
            FileStream s = stream;
            if (s == null)
            {
                throw new InvalidOperationException("The HID device is not open.");
            }
            return s.Read(buffer, offset, count);
        }
    }
}
