// Stand-in: a CANopen device (CiA 301 SDO server and NMT slave) over an in-memory object
// dictionary, for machines that have no CANopen device. Every reply comes from the request and
// the dictionary.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CanAdapterStandIn
{
    /// <summary>
    /// One CAN frame on the stand-in bus.
    /// </summary>
    public class CanFrame
    {
        public int CobId;
        public byte[] Data;

        public CanFrame(int cobId, byte[] data)
        {
            CobId = cobId;
            Data = data;
        }
    }

    /// <summary>
    /// A CANopen device: 0x1000:00 device type (read-only), 0x1008:00 device name (read-only,
    /// uploads in segments), 0x1017:00 heartbeat time (read-write) and any object 0x2000-0x5FFF
    /// once written.
    /// </summary>
    public class CanOpenDevice
    {
        const uint abortToggle = 0x05030000;
        const uint abortCommand = 0x05040001;
        const uint abortReadOnly = 0x06010002;
        const uint abortNoObject = 0x06020000;
        const uint abortLength = 0x06070010;

        readonly int nodeId;
        Dictionary<int, byte[]> objects;
        bool stopped;

        // The segmented transfer in progress, if any.
        int xferKey = -1;
        bool xferUpload;
        int xferToggle;
        int xferSize;
        MemoryStream xferData;

        public CanOpenDevice(int nodeId)
        {
            this.nodeId = nodeId;
            loadDefaults();
        }

        static int key(int index, int subindex)
        {
            return index << 8 | subindex;
        }

        void loadDefaults()
        {
            objects = new Dictionary<int, byte[]>();
            objects[key(0x1000, 0)] = BitConverter.GetBytes(0x00020192);
            objects[key(0x1008, 0)] = Encoding.ASCII.GetBytes("CANopen stand-in device");
            // Writing a nonzero heartbeat time here only stores the value: this stub never sends
            // heartbeat frames, unlike a CiA 301 device, which then produces a heartbeat at that
            // period.
            objects[key(0x1017, 0)] = new byte[2];
        }

        static bool isWritable(int index, int subindex)
        {
            return (index == 0x1017 && subindex == 0) || (index >= 0x2000 && index <= 0x5FFF);
        }

        /// <summary>
        /// Takes one frame from the bus and returns the device's replies.
        /// </summary>
        public List<CanFrame> Receive(int cobId, byte[] data, int dataLength)
        {
            List<CanFrame> replies = new List<CanFrame>();
            lock (this)
            {
                if (cobId == 0 && dataLength >= 2 && (data[1] == 0 || data[1] == nodeId))
                {
                    nmt(data[0], replies);
                }
                else if (cobId == 0x600 + nodeId && dataLength == 8 && !stopped)
                {
                    byte[] reply = sdo(data);
                    if (reply != null)
                    {
                        replies.Add(new CanFrame(0x580 + nodeId, reply));
                    }
                }
            }
            return replies;
        }

        void nmt(byte command, List<CanFrame> replies)
        {
            switch (command)
            {
                case 0x01:
                case 0x80:
                    stopped = false;
                    break;
                case 0x02:
                    stopped = true;
                    break;
                case 0x81:
                case 0x82:
                    if (command == 0x81)
                    {
                        loadDefaults();
                    }
                    stopped = false;
                    xferKey = -1;
                    replies.Add(new CanFrame(0x700 + nodeId, new byte[] { 0 }));
                    break;
            }
        }

        /// <summary>
        /// Answers one SDO request.
        /// </summary>
        byte[] sdo(byte[] req)
        {
            int ccs = req[0] >> 5;
            int index = req[2] << 8 | req[1];
            int subindex = req[3];
            byte[] reply = new byte[8];
            if (ccs == 1 || ccs == 2)
            {
                xferKey = -1;
                Array.Copy(req, 1, reply, 1, 3);
                byte[] value;
                if (ccs == 2 && objects.TryGetValue(key(index, subindex), out value))
                {
                    if (value.Length <= 4)
                    {
                        reply[0] = (byte)(0x43 | (4 - value.Length) << 2);
                        Array.Copy(value, 0, reply, 4, value.Length);
                        return reply;
                    }
                    startXfer(index, subindex, true, value.Length).Write(value, 0, value.Length);
                    xferData.Position = 0;
                    reply[0] = 0x41;
                    Array.Copy(BitConverter.GetBytes(value.Length), 0, reply, 4, 4);
                    return reply;
                }
                if (ccs == 2 || !isWritable(index, subindex))
                {
                    return abort(index, subindex, ccs == 1 && objects.ContainsKey(key(index, subindex)) ? abortReadOnly : abortNoObject);
                }
                reply[0] = 0x60;
                bool expedited = (req[0] & 0x02) != 0;
                bool sized = (req[0] & 0x01) != 0;
                if (expedited)
                {
                    int length = sized ? 4 - ((req[0] >> 2) & 3) : 4;
                    value = new byte[length];
                    Array.Copy(req, 4, value, 0, length);
                    objects[key(index, subindex)] = value;
                }
                else
                {
                    startXfer(index, subindex, false, sized ? BitConverter.ToInt32(req, 4) : -1);
                }
                return reply;
            }
            if ((ccs == 0 || ccs == 3) && xferKey >= 0 && xferUpload == (ccs == 3))
            {
                index = xferKey >> 8;
                subindex = xferKey & 0xFF;
                int toggle = (req[0] >> 4) & 1;
                if (toggle != xferToggle)
                {
                    xferKey = -1;
                    return abort(index, subindex, abortToggle);
                }
                xferToggle ^= 1;
                if (ccs == 3)
                {
                    int count = xferData.Read(reply, 1, 7);
                    bool last = xferData.Position == xferData.Length;
                    reply[0] = (byte)(toggle << 4 | (7 - count) << 1 | (last ? 1 : 0));
                    if (last)
                    {
                        xferKey = -1;
                    }
                    return reply;
                }
                xferData.Write(req, 1, 7 - ((req[0] >> 1) & 7));
                reply[0] = (byte)(0x20 | toggle << 4);
                if ((req[0] & 1) != 0)
                {
                    xferKey = -1;
                    if (xferSize >= 0 && xferSize != xferData.Length)
                    {
                        return abort(index, subindex, abortLength);
                    }
                    objects[key(index, subindex)] = xferData.ToArray();
                }
                return reply;
            }
            if (ccs == 4)
            {
                xferKey = -1;
                return null;
            }
            return abort(index, subindex, abortCommand);
        }

        MemoryStream startXfer(int index, int subindex, bool upload, int size)
        {
            xferKey = key(index, subindex);
            xferUpload = upload;
            xferToggle = 0;
            xferSize = size;
            xferData = new MemoryStream();
            return xferData;
        }

        static byte[] abort(int index, int subindex, uint code)
        {
            byte[] reply = new byte[8];
            reply[0] = 0x80;
            reply[1] = (byte)index;
            reply[2] = (byte)(index >> 8);
            reply[3] = (byte)subindex;
            Array.Copy(BitConverter.GetBytes(code), 0, reply, 4, 4);
            return reply;
        }
    }
}
