/*
 * Tests the four CAN adapter protocols at the byte level, with the test playing the adapter end of
 * the link itself. It uses a TcpListener on a loopback port for the Horch and IXXAT gateways, and
 * a pseudo-terminal pair from StandIn.PtyPair for the Bep2 and HID adapters. Each test opens the
 * protocol or a CanOpen first, then accepts or opens the peer end. It compares what the library
 * wrote with exact expected text, then writes replies and checks the parsed frames, exceptions or
 * events. Events raised on receive threads go into a BlockingCollection, so the test thread can
 * wait for them in order, bounded by StandIn.Timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace VelbeFen.Communication.Tests
{
    /// <summary>
    /// The adapter protocols against a peer that the test plays.
    /// </summary>
    public class AdapterTests
    {
        /// <summary>
        /// Both gateway classes share this interface, so one theory drives either. Open(int) is not
        /// on the interface, which is why the test casts back to the concrete type.
        /// </summary>
        static ICanOverEthernetTransportProtocol gatewayProtocol(bool horch, int port)
        {
            CommTcpIpSettings settings = new CommTcpIpSettings(IPAddress.Loopback, port);
            return horch ? (ICanOverEthernetTransportProtocol)new CanOverHorchProtocol(settings) : new CanOverIxxatProtocol(settings);
        }

        /// <summary>
        /// Loops because a stream read may return fewer bytes than asked for. It returns only when
        /// exactly length bytes have arrived, so a peer that writes too little fails through the
        /// stream's read timeout, where one is set.
        /// </summary>
        static string readText(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            int count = 0;
            while (count < length)
            {
                count += stream.Read(buffer, count, length - count);
            }
            return Encoding.ASCII.GetString(buffer);
        }

        static void write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Horch sends lowercase 0x-prefixed bytes with a trailing space. The IXXAT case puts a
        /// junk line before the frame, which must be skipped, and ends the frame with a timestamp
        /// (1234), which SD4 keeps out of the data.
        /// </summary>
        [Theory]
        [InlineData(true, "ThR\nb 250\n", "w 0x123 0x01 0xab \n", "ID=00000581 : sD : 43 00 10 00\r\n")]
        [InlineData(false, "c init 250\r\nc start\r\nc filter disable\r\n", "M SD2 123 01 AB\r\n", "junk\r\nM SD4 0581 43 00 10 00 1234\r\n")]
        public void GatewayProtocolWritesAndParsesItsText(bool horch, string open, string frame, string reply)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The listener is already started, so the protocol's Open can connect before
            // AcceptTcpClient runs; the connection waits in the backlog.
            ICanOverEthernetTransportProtocol protocol = gatewayProtocol(horch, ((IPEndPoint)listener.LocalEndpoint).Port);
            if (horch)
            {
                ((CanOverHorchProtocol)protocol).Open(250);
            }
            else
            {
                ((CanOverIxxatProtocol)protocol).Open(250);
            }
            using (TcpClient gateway = listener.AcceptTcpClient())
            {
                NetworkStream stream = gateway.GetStream();
                // Without a timeout, a missing or short write from the library would hang the test
                // instead of failing it.
                stream.ReadTimeout = StandIn.Timeout;
                Assert.Equal(open, readText(stream, open.Length));
                // The buffer holds 8 bytes but DataLength is 2, and the expected text carries only
                // 01 AB. This shows that only DataLength bytes go out.
                protocol.SendCan(new CanPacket { CobId = 0x123, Data = new byte[] { 0x01, 0xAB, 0, 0, 0, 0, 0, 0 }, DataLength = 2 });
                Assert.Equal(frame, readText(stream, frame.Length));

                write(stream, reply);
                CanPacket received = new CanPacket();
                Assert.True(protocol.ReadCan(received));
                Assert.Equal(0x581, received.CobId);
                Assert.Equal(new byte[] { 0x43, 0x00, 0x10, 0x00 }, received.Data.Take(received.DataLength));
                // A length of 3 over a 2-byte buffer must be rejected before anything is sent.
                Assert.Throws<ArgumentException>(() => protocol.SendCan(0x123, new byte[2], 3));
            }
            // Runs after the using block has closed the gateway side, so Close and Dispose must
            // cope with a peer that is already gone.
            protocol.Close();
            protocol.Dispose();
            listener.Stop();
        }

        /// <summary>
        /// Both events go into one queue, so their order is checked too: first the RxError for the
        /// gateway's error line, then ConnectionLost once the using block closes the accepted
        /// socket.
        /// </summary>
        [Theory]
        [InlineData(CanTransportProtocolType.CanOverHorch, "ERROR: bus off\n")]
        [InlineData(CanTransportProtocolType.CanOverIxxat, "E 1234 bus off\r\n")]
        public void GatewayErrorRaisesRxErrorAndClosingRaisesConnectionLost(CanTransportProtocolType type, string errorLine)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            CanOpen canOpen = new CanOpen(type);
            BlockingCollection<object> events = new BlockingCollection<object>();
            canOpen.RxError += (sender, e) => events.Add(e.Exception);
            canOpen.ConnectionLost += (sender, e) => events.Add("lost");
            canOpen.Connect(new CommTcpIpSettings(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port), 500);
            object raised;
            using (TcpClient gateway = listener.AcceptTcpClient())
            {
                write(gateway.GetStream(), errorLine);
                Assert.True(events.TryTake(out raised, StandIn.Timeout));
                Assert.IsType<CanTransportProtocolException>(raised);
                Assert.Contains("bus off", ((Exception)raised).Message);
            }
            // The socket was disposed at the end of the using block, so the next event must be the
            // "lost" marker and not another error.
            Assert.True(events.TryTake(out raised, StandIn.Timeout));
            Assert.Equal("lost", raised);
            canOpen.Stop();
            listener.Stop();
        }

        /// <summary>
        /// The gateway writes the text in chunks split at '|', then a good frame 0x181: 05 right
        /// after the last chunk. Each fault is reported in turn, and the frame still arrives.
        /// </summary>
        [Theory]
        [InlineData(CanTransportProtocolType.CanOverHorch, "ID=00000G81 : sD : 01\r\nID=00000181 : sD : 0Z\r\n", "G81", "0Z")]
        [InlineData(CanTransportProtocolType.CanOverHorch, "ERROR: bus o|ff\r\nnoise\r\nERROR: passive\n", "bus off", "passive")]
        [InlineData(CanTransportProtocolType.CanOverIxxat, "M SD1 0G81 01 1\r\nM SD1 0181 0Z 1\r\n", "0G81", "0Z")]
        [InlineData(CanTransportProtocolType.CanOverIxxat, "junk\r\nM XD1 00000181 01 1\r\n|", "XD1")]
        [InlineData(CanTransportProtocolType.CanOverIxxat, "E 1234 bus off\r\n", "bus off")]
        public void GatewayFaultsAreReportedInTurnAndLaterFramesArrive(CanTransportProtocolType type, string text, params string[] faults)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            CanOpen canOpen = new CanOpen(type);
            BlockingCollection<object> events = new BlockingCollection<object>();
            canOpen.RxError += (sender, e) => events.Add(e.Exception);
            canOpen.AsyncCanRx += (sender, e) => events.Add(e.CanPacketLog.CanPacket);
            canOpen.Connect(new CommTcpIpSettings(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port), 500);
            using (TcpClient gateway = listener.AcceptTcpClient())
            {
                string[] chunks = text.Split('|');
                // The good frame is appended to the last chunk, so it arrives together with the
                // final fault text. In the IXXAT junk case the last chunk is empty, and the frame
                // is sent alone.
                chunks[chunks.Length - 1] += type == CanTransportProtocolType.CanOverHorch ? "ID=00000181 : sD : 05\r\n" : "M SD1 0181 05 1\r\n";
                foreach (string chunk in chunks)
                {
                    write(gateway.GetStream(), chunk);
                    // The pause makes each chunk likely to arrive as a separate read. The parser
                    // must then keep a partial line, such as "ERROR: bus o", until the rest
                    // arrives.
                    System.Threading.Thread.Sleep(300);
                }
                object raised;
                // Faults must come out in the order of their lines. Lines such as "noise" and
                // "junk" add no fault, which is why the expected list is shorter than the line
                // count.
                foreach (string fault in faults)
                {
                    Assert.True(events.TryTake(out raised, StandIn.Timeout));
                    Assert.IsType<CanTransportProtocolException>(raised);
                    Assert.Contains(fault, ((Exception)raised).Message);
                }
                // The good frame must still arrive after the faults, which shows that a bad line
                // does not stop parsing.
                Assert.True(events.TryTake(out raised, StandIn.Timeout));
                CanPacket frame = Assert.IsType<CanPacket>(raised);
                Assert.Equal(0x181, frame.CobId);
                Assert.Equal(new byte[] { 0x05 }, frame.Data.Take(frame.DataLength));
            }
            canOpen.Stop();
            listener.Stop();
        }

        [Fact]
        public void Bep2SkipsGarbageAndBrokenFrames()
        {
            string devEnd;
            Process socat;
            // PtyPair gives one end of the pair to the protocol and returns the other end in
            // devEnd for the test. The returned process is killed in finally.
            CanOverBep2Protocol protocol = new CanOverBep2Protocol(new CommSerialPortSettings(StandIn.PtyPair(out devEnd, out socat), 115200));
            try
            {
                protocol.Open();
                using (FileStream adapter = new FileStream(devEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    // FF 00 is garbage before any 0x02. The frame at 02 00 00 09 has DLC 9, which
                    // is over 8. The frame at 02 06 01 01 AA ends in 04 instead of 03. Only 02 05
                    // 81 02 11 22 03 is whole: COB-ID 0x0581, 2 bytes. The first ReadCan must
                    // return that frame.
                    byte[] bytes = { 0xFF, 0x00, 0x02, 0x00, 0x00, 0x09, 0x02, 0x06, 0x01, 0x01, 0xAA, 0x04, 0x02, 0x05, 0x81, 0x02, 0x11, 0x22, 0x03 };
                    adapter.Write(bytes, 0, bytes.Length);
                    adapter.Flush();
                    int cobId, dataLength;
                    byte[] data = new byte[8];
                    Assert.True(protocol.ReadCan(out cobId, data, out dataLength));
                    Assert.Equal(0x581, cobId);
                    Assert.Equal(new byte[] { 0x11, 0x22 }, data.Take(dataLength));
                }
            }
            finally
            {
                protocol.Close();
                socat.Kill();
            }
        }

        [Fact]
        public void HidAdapterRefusalThrows()
        {
            string devEnd;
            Process socat;
            CanOverHidProtocol protocol = new CanOverHidProtocol(new CommUsbHidSettings(StandIn.PtyPair(out devEnd, out socat)));
            try
            {
                // The rejected bitrate must write nothing, since the next read expects the adapter
                // to see "C" first.
                Assert.Throws<ArgumentException>(() => protocol.Open(300));
                protocol.Open(125);
                using (FileStream adapter = new FileStream(devEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    // Open(125) sends close, bitrate command S4 and open, each ended by a carriage
                    // return.
                    Assert.Equal("C\rS4\rO\r", readText(adapter, 7));
                    protocol.SendCan(0x601, new byte[] { 0x40, 0x00, 0x10 }, 3);
                    // The frame text is "t", the 3-digit ID 601, DLC 3 and the data 400010, with
                    // no spaces.
                    Assert.Equal("t6013400010\r", readText(adapter, 12));
                    // An empty acknowledgement and "z" for the sent frame are followed by BEL. The
                    // read must pass over the two acknowledgements and throw at the refusal.
                    write(adapter, "\rz\r\a");
                    int cobId, dataLength;
                    Assert.Throws<CanTransportProtocolException>(() => protocol.ReadCan(out cobId, new byte[8], out dataLength));
                }
            }
            finally
            {
                protocol.Close();
                socat.Kill();
            }
        }

        /// <summary>
        /// Two HidDevice values with the same four constructor arguments must be equal through ==,
        /// Equals and GetHashCode. A different second argument makes them unequal, and == with null
        /// on either side must not throw.
        /// </summary>
        [Fact]
        public void HidDevicesCompareByValue()
        {
            HidDevice a = new HidDevice("USBtin", "/dev/hidraw0", 0x04D8, 0x0A30);
            HidDevice b = new HidDevice("USBtin", "/dev/hidraw0", 0x04D8, 0x0A30);
            HidDevice c = new HidDevice("USBtin", "/dev/hidraw1", 0x04D8, 0x0A30);
            Assert.True(a == b);
            Assert.True(a.Equals(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.True(a != c);
            Assert.False(a.Equals(c));
            Assert.False(a == null);
            Assert.True((HidDevice)null == null);
        }
    }
}
