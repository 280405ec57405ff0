/*
 * Drives each public job of CanOpen against a StandIn bus whose device sits at node 1: expedited
 * and segmented SDO transfers, unattended requests, NMT commands, raw frames, the packet log and
 * log file, abort and timeout errors, and the connect rules. Every test builds its own StandIn in
 * a using block, so Dispose stops the connection, and for serial kinds the socat process, before
 * the next test. Replies to blocking SDO calls come back as return values. Frames that no call
 * waits for reach StandIn.AsyncFrames through the AsyncCanRx event and are taken with
 * NextAsyncFrame. Several tests rely on the device keeping written values between calls within one
 * StandIn.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace VelbeFen.Communication.Tests
{
    /// <summary>
    /// The library's jobs, each through CanOpen connected to the stand-in.
    /// </summary>
    public class CanOpenJobTests
    {
        /// <summary>
        /// Copies StandIn.Timeout (5000 ms) so every blocking call and wait shares one limit; tests
        /// that expect silence pass 500 instead to fail sooner.
        /// </summary>
        const int timeout = StandIn.Timeout;

        /// <summary>
        /// Runs once per adapter kind: Horch and Ixxat reach the device over loopback TCP, while
        /// Bep2 and Hid go through a socat pty pair, so those two cases need socat installed.
        /// </summary>
        [Theory]
        [InlineData(CanTransportProtocolType.CanOverHorch)]
        [InlineData(CanTransportProtocolType.CanOverIxxat)]
        [InlineData(CanTransportProtocolType.CanOverBep2)]
        [InlineData(CanTransportProtocolType.CanOverHid)]
        public void EachAdapterCarriesAnSdoRoundTrip(CanTransportProtocolType type)
        {
            using (StandIn bus = new StandIn(type))
            {
                // The fixed value the device returns for 0x1000:0 can only arrive if frames
                // crossed the adapter in both directions.
                Assert.Equal(0x00020192, bus.CanOpen.SdoUl(1, 0x1000, 0, timeout));
            }
        }

        [Fact]
        public void ExpeditedDownloadIsReadBack()
        {
            using (StandIn bus = new StandIn())
            {
                // Writes 2 bytes (0x03E8, which is 1000) to 0x1017:0; the read-back matches only
                // if the device kept both the size and the value.
                bus.CanOpen.SdoDl(1, 0x1017, 0, 2, 0x03E8, timeout);
                Assert.Equal(0x03E8, bus.CanOpen.SdoUl(1, 0x1017, 0, timeout));
            }
        }

        [Fact]
        public void SegmentedUploadTakesSegmentsAndExpeditedAnswers()
        {
            using (StandIn bus = new StandIn())
            {
                // 64 bytes is ample room for the 23-character device name; SegmentedSdoUl puts the
                // received byte count into length.
                byte[] buffer = new byte[64];
                int length;
                bus.CanOpen.SegmentedSdoUl(1, 0x1008, 0, out length, buffer, timeout);
                Assert.Equal("CANopen stand-in device", Encoding.ASCII.GetString(buffer, 0, length));

                // A segmented upload must also accept an expedited reply: 0x1234 comes back as the
                // little-endian bytes 0x34, 0x12, with length 2.
                bus.CanOpen.SdoDl(1, 0x1017, 0, 2, 0x1234, timeout);
                bus.CanOpen.SegmentedSdoUl(1, 0x1017, 0, out length, buffer, timeout);
                Assert.Equal(2, length);
                Assert.Equal(new byte[] { 0x34, 0x12 }, buffer.Take(2));
            }
        }

        [Fact]
        public void SegmentedDownloadIsReadBack()
        {
            using (StandIn bus = new StandIn())
            {
                // SegmentedSdoDl sends the 14-byte string in segments, and CAN SDO segments carry
                // at most 7 bytes each, so this takes two full segments.
                byte[] value = Encoding.ASCII.GetBytes("fourteen bytes");
                bus.CanOpen.SegmentedSdoDl(1, 0x2100, 3, value.Length, value, timeout);
                byte[] buffer = new byte[64];
                int length;
                bus.CanOpen.SegmentedSdoUl(1, 0x2100, 3, out length, buffer, timeout);
                Assert.Equal(value, buffer.Take(length));
            }
        }

        [Fact]
        public void UnattendedRequestsAreAnsweredThroughAsyncCanRx()
        {
            using (StandIn bus = new StandIn())
            {
                // Unattended calls send the request and return without waiting, so the device's
                // reply is only visible as an AsyncCanRx frame taken from the queue.
                bus.CanOpen.UnattendedSdoDl(1, 0x2000, 1, 1, 0x7F);
                CanPacket answer = bus.NextAsyncFrame().CanPacket;
                // 0x581 is 0x580 plus node 1, the SDO reply channel; 0x60 acknowledges the
                // download, and the next bytes echo index 0x2000 low byte first, then subindex 1.
                Assert.Equal(0x581, answer.CobId);
                Assert.Equal(new byte[] { 0x60, 0x00, 0x20, 0x01 }, answer.Data.Take(4));

                bus.CanOpen.UnattendedSdoUl(1, 0x2000, 1);
                answer = bus.NextAsyncFrame().CanPacket;
                // 0x4F is 0x40 (upload reply) | 3 << 2 (three unused bytes) | 0x03 (expedited,
                // size given), so one data byte follows: the 0x7F written above.
                Assert.Equal(new byte[] { 0x4F, 0x00, 0x20, 0x01, 0x7F }, answer.Data.Take(5));
            }
        }

        [Fact]
        public void NmtResetGivesBootUpAndStopSilencesSdo()
        {
            using (StandIn bus = new StandIn())
            {
                // A reset makes the device send a one-byte boot-up frame on 0x700 plus the node
                // id, with data 0; no call waits for it, so it lands in AsyncFrames.
                bus.CanOpen.SendNmt(1, NmtCommands.ResetNode);
                CanPacket bootUp = bus.NextAsyncFrame().CanPacket;
                Assert.Equal(0x701, bootUp.CobId);
                Assert.Equal(1, bootUp.DataLength);
                Assert.Equal(0, bootUp.Data[0]);

                bus.CanOpen.SendNmt(1, NmtCommands.StopRemoteNode);
                // A stopped node does not answer SDO, so the upload times out, here after 500 ms;
                // the start command afterwards must bring SDO answers back.
                Assert.Throws<CanOpenTimeoutException>(() => bus.CanOpen.SdoUl(1, 0x1000, 0, 500));
                bus.CanOpen.SendNmt(1, NmtCommands.StartRemoteNode);
                Assert.Equal(0x00020192, bus.CanOpen.SdoUl(1, 0x1000, 0, timeout));
            }
        }

        [Fact]
        public void RawFrameGoesOut()
        {
            using (StandIn bus = new StandIn())
            {
                // Logging only CanTx makes the first log entry the frame just sent.
                bus.CanOpen.LogOption = LogTypes.CanTx;
                // COB-ID 0 with command 0x82 for node 1 is the NMT reset-communication command, so
                // the device answers with a boot-up frame on 0x701.
                bus.CanOpen.SendCan(0x000, new byte[] { 0x82, 0x01 }, 2);
                CanPacketLog sent = bus.CanOpen.GetNextPacketLogEntry();
                Assert.Equal(MessageTypes.Tx, sent.MsgType);
                Assert.Equal(0x000, sent.CanPacket.CobId);
                Assert.Equal(new byte[] { 0x82, 0x01 }, sent.CanPacket.Data.Take(sent.CanPacket.DataLength));
                Assert.Equal(0x701, bus.NextAsyncFrame().CanPacket.CobId);
            }
        }

        [Fact]
        public void PacketLogKeepsOnlyTheChosenTypes()
        {
            using (StandIn bus = new StandIn())
            {
                // With all three types logged, the upload gives a Tx and an Rx entry, and the
                // reset gives a Tx entry plus the boot-up as AsyncRx, four entries in total.
                bus.CanOpen.LogOption = LogTypes.CanTx | LogTypes.CanRx | LogTypes.CanAsyncRx;
                bus.CanOpen.SdoUl(1, 0x1000, 0, timeout);
                bus.CanOpen.SendNmt(1, NmtCommands.ResetCommunication);
                // The count is checked only after the boot-up frame has arrived.
                bus.NextAsyncFrame();
                Assert.Equal(4, bus.CanOpen.PacketLogCount);
                // A reply may be logged before the request that caused it, which is logged after it went out.
                Assert.Equal("AsyncRx Rx Tx Tx", string.Join(" ", Enumerable.Range(0, 4).Select(i => bus.CanOpen.GetNextPacketLogEntry().MsgType.ToString()).OrderBy(t => t)));
                // Each read removes the entry it returns, so after four reads the log is empty and
                // the call gives null.
                Assert.Null(bus.CanOpen.GetNextPacketLogEntry());

                // With only CanRx chosen, the same three frames leave just the SDO reply in the
                // log.
                bus.CanOpen.LogOption = LogTypes.CanRx;
                bus.CanOpen.SdoUl(1, 0x1000, 0, timeout);
                bus.CanOpen.SendNmt(1, NmtCommands.ResetCommunication);
                bus.NextAsyncFrame();
                Assert.Equal(1, bus.CanOpen.PacketLogCount);
                Assert.Equal(MessageTypes.Rx, bus.CanOpen.GetNextPacketLogEntry().MsgType);
            }
        }

        [Fact]
        public void LogFileHoldsEveryFrameAfterStop()
        {
            string logFile = Path.GetTempFileName();
            using (StandIn bus = new StandIn(logFile: logFile))
            {
                bus.CanOpen.SdoUl(1, 0x1000, 0, timeout);
                bus.CanOpen.SendNmt(1, NmtCommands.ResetNode);
                bus.NextAsyncFrame();
            }
            // Each line is cut after its first semicolon to drop the leading field, and the
            // remainder is sorted, because thread timing can change the order in which frames are
            // written.
            string[] lines = File.ReadAllLines(logFile).Select(l => l.Substring(l.IndexOf(';') + 1)).OrderBy(l => l).ToArray();
            File.Delete(logFile);
            // ARx marks the asynchronous boot-up; 0x43 is an upload reply carrying four bytes,
            // with 92 01 02 00 being 0x00020192 little endian; 81 01 on COB-ID 0 resets node 1.
            Assert.Equal(new[]
            {
                "ARx;701 00",
                "Rx ;581 43 00 10 00 92 01 02 00",
                "Tx ;000 81 01",
                "Tx ;601 40 00 10 00 00 00 00 00"
            }, lines);

            // A log file that cannot be written is reported; the bus goes on working.
            using (StandIn bus = new StandIn(logFile: Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "log.txt")))
            {
                // The log-file failure arrives through the RxError event instead of being thrown
                // from the call, so errors are gathered here for the wait below.
                BlockingCollection<Exception> errors = new BlockingCollection<Exception>();
                bus.CanOpen.RxError += (sender, e) => errors.Add(e.Exception);
                bus.CanOpen.SdoUl(1, 0x1000, 0, timeout);
                Exception error;
                // The directory named by a fresh GUID was never created, so writing the log fails
                // with an IOException that must be reported within the timeout.
                Assert.True(errors.TryTake(out error, timeout));
                Assert.IsAssignableFrom<IOException>(error);
                // The same upload still succeeding shows that a failing log file does not stop the
                // connection.
                Assert.Equal(0x00020192, bus.CanOpen.SdoUl(1, 0x1000, 0, timeout));
            }
        }

        [Fact]
        public void DeviceAbortsGiveSdoAbortExceptionWithCodeAndText()
        {
            using (StandIn bus = new StandIn())
            {
                byte[] buffer = new byte[64];
                int length;
                // The device has no 0x6000, so it aborts with 0x06020000, and the exception
                // message carries that code's description.
                SdoAbortException e = Assert.Throws<SdoAbortException>(() => bus.CanOpen.SdoUl(1, 0x6000, 0, timeout));
                Assert.Equal(0x06020000u, e.AbortCode);
                Assert.Contains(SdoAbortCode.GetAbortCodeDescription(0x06020000), e.Message);
                // 0x1000 is read-only, so a download is refused with 0x06010002; the segmented
                // calls abort the same way for the missing 0x2FFF and the read-only 0x1008.
                e = Assert.Throws<SdoAbortException>(() => bus.CanOpen.SdoDl(1, 0x1000, 0, 4, 1, timeout));
                Assert.Equal(0x06010002u, e.AbortCode);
                e = Assert.Throws<SdoAbortException>(() => bus.CanOpen.SegmentedSdoUl(1, 0x2FFF, 0, out length, buffer, timeout));
                Assert.Equal(0x06020000u, e.AbortCode);
                e = Assert.Throws<SdoAbortException>(() => bus.CanOpen.SegmentedSdoDl(1, 0x1008, 0, 10, buffer, timeout));
                Assert.Equal(0x06010002u, e.AbortCode);
                // A plain upload afterwards shows that aborts leave the SDO channel usable.
                Assert.Equal(0x00020192, bus.CanOpen.SdoUl(1, 0x1000, 0, timeout));

                // No device answers as node 5, so the call ends in a timeout instead of an abort.
                Assert.Throws<CanOpenTimeoutException>(() => bus.CanOpen.SdoUl(5, 0x1000, 0, 500));
            }
        }

        [Fact]
        public void ConnectRulesAndFrameLength()
        {
            using (StandIn bus = new StandIn())
            {
                // Connect on a CanOpen that is already connected is refused with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => bus.CanOpen.Connect(new CommTcpIpSettings(IPAddress.Loopback, 1), 500));
                // Nine bytes exceed the eight that a classic CAN frame holds.
                Assert.Throws<ArgumentException>(() => bus.CanOpen.SendCan(0x123, new byte[9], 9));
            }

            // Binding to port 0 lets the system choose a free port; closing the listener again
            // leaves nothing there, so the first Connect is refused with a SocketException.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            CanOpen canOpen = new CanOpen(CanTransportProtocolType.CanOverIxxat);
            Assert.ThrowsAny<SocketException>(() => canOpen.Connect(new CommTcpIpSettings(IPAddress.Loopback, port), 500));
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // Once a listener is on the port, the same CanOpen connects, showing that a failed
            // Connect leaves the instance reusable.
            canOpen.Connect(new CommTcpIpSettings(IPAddress.Loopback, port), 500);
            Assert.True(canOpen.CanTransportProt.Connection.IsOpen);
            canOpen.Stop();
            listener.Stop();
        }
    }
}
