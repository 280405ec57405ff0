// Stand-in: the CAN adapters the library drives (Horch and IXXAT gateways over TCP/IP, Bep2 on a
// serial port, a USBtin-like HID adapter), each speaking its wire format over a stream, with one
// CanOpenDevice on the bus behind it. These machines have no CAN adapter.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CanAdapterStandIn
{
    /// <summary>
    /// One adapter of the kind "horch", "ixxat", "bep2" or "hid" in front of a device.
    /// </summary>
    public class AdapterStandIn
    {
        readonly string kind;
        readonly CanOpenDevice device;
        readonly Stopwatch clock = Stopwatch.StartNew();
        bool channelOpen;

        public AdapterStandIn(string kind, CanOpenDevice device)
        {
            this.kind = kind;
            this.device = device;
        }

        /// <summary>
        /// Serves TCP clients on 127.0.0.1:port, one thread each; port 0 takes a free port.
        /// Returns the port.
        /// </summary>
        public static int ListenTcp(string kind, CanOpenDevice device, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread serve = new Thread(() => new AdapterStandIn(kind, device).Serve(client.GetStream()));
                    serve.IsBackground = true;
                    serve.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Reads requests until the stream ends and writes the adapter's answers.
        /// </summary>
        public void Serve(Stream stream)
        {
            byte[] buffer = new byte[1024];
            List<byte> pending = new List<byte>();
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        pending.Add(buffer[i]);
                    }
                    if (kind == "bep2")
                    {
                        bep2(stream, pending);
                    }
                    else
                    {
                        char end = kind == "hid" ? '\r' : '\n';
                        int pos;
                        while ((pos = pending.IndexOf((byte)end)) >= 0)
                        {
                            string line = Encoding.ASCII.GetString(pending.ToArray(), 0, pos).Trim('\r');
                            pending.RemoveRange(0, pos + 1);
                            text(stream, line);
                        }
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
            stream.Close();
        }

        /// <summary>
        /// Binary frames 0x02, COB-ID high, COB-ID low, DLC, data, 0x03; anything else is skipped.
        /// </summary>
        void bep2(Stream stream, List<byte> pending)
        {
            while (true)
            {
                int start = pending.IndexOf(0x02);
                pending.RemoveRange(0, start < 0 ? pending.Count : start);
                if (pending.Count < 4 || (pending[3] <= 8 && pending.Count < pending[3] + 5))
                {
                    return;
                }
                int dlc = pending[3];
                if (dlc <= 8 && pending[dlc + 4] == 0x03)
                {
                    byte[] data = pending.GetRange(4, dlc).ToArray();
                    int cobId = pending[1] << 8 | pending[2];
                    pending.RemoveRange(0, dlc + 5);
                    toBus(stream, cobId, data);
                }
                else
                {
                    pending.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// One command line of the Horch, IXXAT or HID adapter.
        /// </summary>
        void text(Stream stream, string line)
        {
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (kind == "horch" && parts.Length >= 2 && parts[0] == "w")
            {
                // w 0x601 0x40 0x00 ...
                toBus(stream, Convert.ToInt32(parts[1], 16), hexBytes(parts, 2, parts.Length - 2));
            }
            else if (kind == "ixxat" && parts.Length >= 3 && parts[0] == "M" && parts[1].StartsWith("SD"))
            {
                // M SD8 601 40 00 ...
                toBus(stream, Convert.ToInt32(parts[2], 16), hexBytes(parts, 3, int.Parse(parts[1].Substring(2))));
            }
            else if (kind == "hid")
            {
                hid(stream, line);
            }
        }

        /// <summary>
        /// USBtin-like commands: C closes the channel, S0-S8 set the bitrate, O opens it, t sends
        /// a frame while open (answered "z"). Anything else is answered with BEL.
        /// </summary>
        void hid(Stream stream, string line)
        {
            string reply = "\a";
            if (line == "C" || line == "O")
            {
                channelOpen = line == "O";
                reply = "\r";
            }
            else if (line.Length == 2 && line[0] == 'S' && line[1] >= '0' && line[1] <= '8' && !channelOpen)
            {
                reply = "\r";
            }
            else if (line.Length >= 5 && line[0] == 't' && channelOpen)
            {
                int dlc = line[4] - '0';
                byte[] data = new byte[dlc];
                for (int i = 0; i < dlc; i++)
                {
                    data[i] = Convert.ToByte(line.Substring(5 + 2 * i, 2), 16);
                }
                write(stream, "z\r");
                toBus(stream, Convert.ToInt32(line.Substring(1, 3), 16), data);
                return;
            }
            write(stream, reply);
        }

        static byte[] hexBytes(string[] parts, int first, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = Convert.ToByte(parts[first + i], 16);
            }
            return data;
        }

        /// <summary>
        /// Puts a frame on the bus and writes the device's replies back in the adapter's format.
        /// </summary>
        void toBus(Stream stream, int cobId, byte[] data)
        {
            foreach (CanFrame frame in device.Receive(cobId, data, data.Length))
            {
                StringBuilder sb = new StringBuilder();
                if (kind == "bep2")
                {
                    byte[] raw = new byte[frame.Data.Length + 5];
                    raw[0] = 0x02;
                    raw[1] = (byte)(frame.CobId >> 8);
                    raw[2] = (byte)frame.CobId;
                    raw[3] = (byte)frame.Data.Length;
                    frame.Data.CopyTo(raw, 4);
                    raw[raw.Length - 1] = 0x03;
                    stream.Write(raw, 0, raw.Length);
                    stream.Flush();
                    continue;
                }
                if (kind == "horch")
                {
                    sb.AppendFormat("ID={0:X8} : sD :", frame.CobId);
                }
                else if (kind == "ixxat")
                {
                    sb.AppendFormat("M SD{0} {1:X4}", frame.Data.Length, frame.CobId);
                }
                else
                {
                    sb.AppendFormat("t{0:X3}{1}", frame.CobId, frame.Data.Length);
                }
                foreach (byte b in frame.Data)
                {
                    sb.AppendFormat(kind == "hid" ? "{0:X2}" : " {0:X2}", b);
                }
                if (kind == "ixxat")
                {
                    sb.AppendFormat(" {0}", clock.ElapsedMilliseconds);
                }
                sb.Append(kind == "hid" ? "\r" : "\r\n");
                write(stream, sb.ToString());
            }
        }

        static void write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
