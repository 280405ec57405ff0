/*
 * Runs a CANopen master over a CAN transport that is chosen at construction. Connect opens that
 * transport and starts a background receive thread, plus a file-logging thread when file logging
 * was enabled beforehand. Each blocking SDO call builds a request frame in a shared buffer, arms
 * the single MessageFilter, sends the frame and waits on an AutoResetEvent. The receive thread
 * sets that event when an incoming frame matches the filter, after copying the frame into
 * matchedCanPacket. Frames that match nothing are raised through AsyncCanRx. lockObj serializes
 * requests so only one filter is armed at a time, while filterLockObj guards the filter shared
 * with the receive thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Collections.Concurrent;
using System.IO;

namespace VelbeFen.Communication
{
    #region class CanOpen
    /// <summary>
    /// One instance holds at most one open transport: Connect throws InvalidOperationException
    /// until Stop has run.
    /// </summary>
    public class CanOpen : ICanOpen
    {
        #region constants

        private const LogTypes defaultLogOption = LogTypes.None;

        #endregion constants

        #region private structures

        /// <summary>
        /// Fixed by the public constructor; Connect uses it to pick which transport class to
        /// create.
        /// </summary>
        private CanTransportProtocolType canProtocolType;
        /// <summary>
        /// Created and opened by Connect, then closed, disposed and set to null by Stop, so it is
        /// null whenever the instance is not connected.
        /// </summary>
        private ICanTransportProtocol canTransProt;

        private Thread rxThread;
        /// <summary>
        /// Volatile so the receive loop sees Stop clearing it without taking a lock.
        /// </summary>
        private volatile bool rxThreadRun;

        private Thread fileThread;
        /// <summary>
        /// Stop also reads this flag to tell whether a file thread was started at all.
        /// </summary>
        private volatile bool fileThreadRun;

        /// <summary>
        /// Read and written only while lockObj is held, in Connect and Stop.
        /// </summary>
        private bool started = false;

        /// <summary>
        /// Armed by the request methods and tested and cleared by the receive thread, always under
        /// filterLockObj.
        /// </summary>
        private MessageFilter msgFilter;
        /// <summary>
        /// Transmit buffer shared by the request methods; it is only filled and sent while lockObj
        /// is held.
        /// </summary>
        private CanPacket canPacket;
        /// <summary>
        /// Auto-reset, so each Set releases a single WaitOne and then returns to unsignalled on its
        /// own.
        /// </summary>
        private AutoResetEvent matchToFilter;
        /// <summary>
        /// Written by the receive thread before it sets matchToFilter and read by the waiting
        /// caller afterwards; each request zeroes it in its finally block.
        /// </summary>
        private CanPacket matchedCanPacket;
        /// <summary>
        /// In-memory log read through GetNextPacketLogEntry and locked on itself; the constructor's
        /// 1000 is only the initial capacity, so the queue can grow past it.
        /// </summary>
        private Queue<CanPacketLog> packetLog;
        /// <summary>
        /// Filled by the receive thread and by senders, and drained only by the file-logging
        /// thread, hence the concurrent queue.
        /// </summary>
        private ConcurrentQueue<CanPacketLog> packetFileLog;
        private LogTypes logOption;
        /// <summary>
        /// Reset and started in Connect, so every log timestamp counts from the moment of
        /// connection.
        /// </summary>
        private System.Diagnostics.Stopwatch stopWatch;

        /// <summary>
        /// Serializes the public request methods and Connect/Stop, so a second caller blocks until
        /// the current exchange has finished or timed out.
        /// </summary>
        private object lockObj;
        /// <summary>
        /// Guards msgFilter and the clear-then-reset of matchToFilter against the receive thread.
        /// </summary>
        private object filterLockObj;

        /// <summary>
        /// Describes the one response that a pending request is waiting for: a COB-ID plus optional
        /// required byte values.
        /// </summary>
        private class MessageFilter
        {
            public bool FilterEnabled;
            /// <summary>
            /// A true entry at position j means that data byte j must equal FilterValues[j]; bytes
            /// whose mask entry is false are ignored.
            /// </summary>
            public bool[] FilterMask = new bool[8];
            public byte[] FilterValues = new byte[8];
            public int CobId;

            /// <summary>
            /// Disarms the filter and blanks every mask entry. Segmented transfers depend on this,
            /// because they re-arm by setting only CobId and FilterEnabled and so accept any frame
            /// on that COB-ID.
            /// </summary>
            public void ClearFilter()
            {
                FilterEnabled = false;
                CobId = 0;
                for (int j = 0; j < 8; j++)
                {
                    FilterMask[j] = false;
                    FilterValues[j] = 0;
                }
            }

            /// <summary>
            /// Returns true only when the filter is enabled, the COB-ID is equal and each masked
            /// byte is equal. For example, with bytes 1–3 masked to 18 10 01, a frame with data 43
            /// 18 10 01 matches and 43 18 10 02 does not. The frame's DataLength is not consulted.
            /// </summary>
            public bool CompareToFilter(CanPacket canPacket)
            {
                bool retVal = true;

                if (FilterEnabled)
                {
                    if (canPacket.CobId == CobId)
                    {
                        for (int j = 0; j < 8; j++)
                        {
                            if (FilterMask[j] && FilterValues[j] != canPacket.Data[j])
                            {
                                retVal = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        retVal = false;
                    }
                }
                else
                {
                    retVal = false;
                }
                return retVal;
            }
        }
        #endregion private structures

        #region constructors

        /// <summary>
        /// Allocates every shared object once; the public constructor chains here, so all instances
        /// start with an empty filter and unsignalled event.
        /// </summary>
        private CanOpen()
        {
            matchToFilter = new AutoResetEvent(false);
            packetLog = new Queue<CanPacketLog>(1000);
            packetFileLog = new ConcurrentQueue<CanPacketLog>();
            canPacket = new CanPacket ();
            msgFilter = new MessageFilter ();
            matchedCanPacket = new CanPacket ();
            stopWatch = new System.Diagnostics.Stopwatch();
            lockObj = new object();
            filterLockObj = new object();
            // 65535 is only an initial capacity; the builder is cleared and reused for every
            // batch.
            fileLogMsgBuilder = new StringBuilder(65535);
        }

        /// <summary>
        /// Only records the protocol type; nothing is opened until Connect.
        /// </summary>
        public CanOpen(CanTransportProtocolType canProtocolType) : this()
        {
            this.canProtocolType = canProtocolType;
        }
        #endregion constructors

        #region Logging

        const int NodeIdMask = 0x07F;
        const int FunctionMask = 0x780;
        bool logToFile;
        string logFilePath;
        bool addSequenceToSdoReadRequests;
        /// <summary>
        /// Enables the CanOpen library to log to file.
        /// </summary>
        /// <param name="logFilePath">File path where the module will store the log file.</param>
        /// <param name="addSequenceToSdoReadRequests">Optional flag to enable addition of sequence numbers to SDO read requests. For debugging only.</param>
        public void EnableLogging(string logFilePath, bool addSequenceToSdoReadRequests = false)
        {
            this.logFilePath = logFilePath;
            this.addSequenceToSdoReadRequests = addSequenceToSdoReadRequests;
            logToFile = true;
        }

        /// <summary>
        /// Thread is used to consume log messages from queue and write to file.
        /// </summary>
        void loggingThreadRunner()
        {
            // Sleeps 200 ms only after a pass that found nothing, so a burst is written back to
            // back in batches. Once Stop clears the flag, the second loop drains whatever is still
            // queued.
            try
            {
                while (fileThreadRun)
                {
                    if (!writeLogMessagesToFile())
                        Thread.Sleep(200);
                }
                // Entries queued just before Stop are written too.
                while (writeLogMessagesToFile()) { }
            }
            catch (ThreadAbortException)
            {
                // ignore exceptions
            }
        }

        /// <summary>
        /// Touched only by the file thread, so it needs no lock.
        /// </summary>
        StringBuilder fileLogMsgBuilder;
        /// <summary>
        /// Read log messages from queue and store in file.
        /// </summary>
        /// <returns>Returns true if messages were written to file.</returns>
        bool writeLogMessagesToFile()
        {
            // copy log messages from queue to string builder.
            fileLogMsgBuilder.Clear();
            // Each entry becomes one line, for example an Rx frame on COB-ID 0x581 with four bytes
            // becomes "00:00:01.5000000;Rx ;581 43 00 10 00" using TimeSpan's default format.
            CanPacketLog entry;

            int i = 0;
            // At most 100 entries are written per file append; leftover entries are handled by the
            // next call, which the runner makes at once because this call returns true.
            for (; i < 100; i++)
            {
                if (!packetFileLog.TryDequeue(out entry))
                    break;

                // append time stamp of message:
                fileLogMsgBuilder.Append (entry.Timestamp.ToString());
                // Fields are separated by semicolons; the direction tags below are padded to three
                // characters so columns line up.
                fileLogMsgBuilder.Append (";");

                // append message direction:
                switch (entry.MsgType)
                {
                    case (MessageTypes.Rx):
                        fileLogMsgBuilder.Append ("Rx ;");
                        break;
                    case (MessageTypes.Tx):
                        fileLogMsgBuilder.Append ("Tx ;");
                        break;
                    case (MessageTypes.AsyncRx):
                        fileLogMsgBuilder.Append ("ARx;");
                        break;
                    default:
                        throw new NotImplementedException ("writeLogMessagesToFile switchCase for entry.MsgType " + entry.MsgType.ToString ());
                }
                // append CAN data (ID, DLC, Data)
                fileLogMsgBuilder.Append (entry.CanPacket.CobId.ToString ("X3"));

                // Only DataLength bytes are printed, so a 2-byte NMT frame shows two data bytes
                // even though the array holds eight.
                for (int j = 0; j < entry.CanPacket.DataLength; j++)
                {
                    fileLogMsgBuilder.Append (" ");
                    fileLogMsgBuilder.Append (entry.CanPacket.Data[j].ToString ("X2"));
                }
                fileLogMsgBuilder.AppendLine ();
            }

            // i counts dequeued entries; zero means the queue was empty and nothing is written.
            if (i > 0)
            {
                // append string builder to file
                try
                {
                    // AppendAllText creates the file when it does not exist but not its folder,
                    // which is why a missing folder ends up in the IOException branch.
                    System.IO.File.AppendAllText (logFilePath, fileLogMsgBuilder.ToString ());
                }
                catch (IOException ex)
                {
                    // A locked file or a missing folder loses this batch and is reported; later
                    // batches are tried again.
                    onRxError(new ExceptionEventArgs(ex));
                }
                // Reported as true even when the write failed, so the runner keeps draining
                // instead of sleeping.
                return true;
            }
            return false;
        }
        #endregion

        #region events

        public event EventHandler<AsyncCanRxEventArgs> AsyncCanRx;

        /// <summary>
        /// Called on the receive thread while filterLockObj is held, so no further frame is
        /// processed until every handler returns.
        /// </summary>
        private void onAsyncCanRx(AsyncCanRxEventArgs e)
        {
            if (AsyncCanRx != null)
            {
                AsyncCanRx(this, e);
            }
        }

        /// <summary>
        /// Raised both from the receive thread and from the file-logging thread.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> RxError;

        /// <summary>
        /// Raised by the receive thread when a read fails and the transport reports the connection
        /// closed.
        /// </summary>
        public event EventHandler ConnectionLost;
        #endregion

        #region properties

        /// <summary>
        /// Log options
        /// </summary>
        public LogTypes LogOption
        {
            // Bit flags tested with & on every frame, so a change takes effect from the next frame
            // sent or received.
            get { return logOption; }
            set { logOption = value; }
        }

        public int PacketLogCount
        {
            // Number of entries waiting in the in-memory log.
            get { return packetLog.Count; }
        }

        private void addPacketLogEntry (CanPacketLog canPacketLog)
        {
            // Locks on the queue itself, the same object GetNextPacketLogEntry locks, so producers
            // and reader never touch it at the same time.
            lock (packetLog)
            {
                packetLog.Enqueue (canPacketLog);
            }
        }

        /// <summary>
        /// Retrieves and dequeues the next log packet entry.
        /// </summary>
        /// <returns>Returns null if there are no more entries.</returns>
        public CanPacketLog GetNextPacketLogEntry ()
        {
            // Entries come out oldest first.
            CanPacketLog retVal = null;
            lock (packetLog)
            {
                if (packetLog.Count > 0)
                {
                    retVal = packetLog.Dequeue ();
                }
                return retVal;
            }
        }

        public ICanTransportProtocol CanTransportProt
        {
            // Null before Connect and after Stop.
            get { return canTransProt; }
        }

        public CanTransportProtocolType CanProtocolType
        {
            get { return canProtocolType; }
        }
        #endregion

        #region privateMethods

        /// <summary>
        /// Decodes an expedited SDO frame. The index is little-endian in bytes 1–2 and the subindex
        /// is in byte 3. Bits 2–3 of the header give n, the number of unused bytes, so the payload
        /// length is 4 − n. For example, header 0x4B gives n = 2 and a length of 2. Data is
        /// assembled little-endian from that many bytes from byte 4 on, so bytes 34 12 FF FF give
        /// 0x1234. For a four-byte payload the result is a signed int.
        /// </summary>
        public void CanToSdo(int cobId, byte[] data, int dataLength, SdoPacket sdoObj)
        {
            // Fills every field of sdoObj, so the same SdoPacket can be reused across calls.
            sdoObj.CobId = cobId;
            sdoObj.Headerbyte = data[0];
            sdoObj.Index = data[2] << 8 | data[1];
            sdoObj.Subindex = data[3];
            int n = (sdoObj.Headerbyte >> 2) & 3;
            sdoObj.DataLength = 4 - n;
            sdoObj.Data = 0;

            // A frame longer than 8 bytes leaves Data at 0. The loop is bounded by both the
            // received bytes and 4 − n: a 6-byte frame with n = 0 reads only 2 payload bytes.
            if (dataLength <= 8)
            {
                for (int i = 0; i < dataLength - 4 && i < sdoObj.DataLength; i++)
                {
                    // i << 3 is 8·i, so byte 4 lands in bits 0–7 and byte 7 in bits 24–31; a top
                    // byte of 0x80 or more therefore yields a negative int.
                    sdoObj.Data += (data[i + 4] << (i << 3));
                }
            }
        }

        public void CanToSdo(CanPacket canPacket, SdoPacket sdoObj)
        {
            // Convenience overload that unpacks a CanPacket.
            CanToSdo(canPacket.CobId, canPacket.Data, canPacket.DataLength, sdoObj);
        }

        /// <summary>
        /// Decodes a segment response: the COB-ID is masked to 11 bits and bits 1–3 of the header
        /// give n, the unused byte count, so the length is 7 − n. For example header 0x0B gives n =
        /// 5 and a length of 2.
        /// </summary>
        private void canToSdoSeg(int cobId, byte[] data, int dataLength, SdoSegment sdoSeg)
        {
            sdoSeg.CobId = cobId & 0x7ff;
            sdoSeg.Headerbyte = data[0];
            int n = (sdoSeg.Headerbyte >> 1) & 7;
            sdoSeg.DataLength = 7 - n;

            // Copies only when the frame holds the header plus that many bytes; an 8-byte frame
            // with n = 0 copies 7. Otherwise sdoSeg.Data keeps what it held before.
            if (dataLength > sdoSeg.DataLength)
            {
                for (int i = 0; i < sdoSeg.DataLength; i++)
                {
                    sdoSeg.Data[i] = data[i + 1];
                }
            }
        }

        /// <summary>
        /// Builds an expedited download frame: index little-endian in bytes 1–2, subindex in byte 3
        /// and the value little-endian in bytes 4 onward. For example value 0x1234 with length 2
        /// gives bytes 4–7 of 34 12 00 00.
        /// </summary>
        private void sdoDlToCan(int nodeId, int index, int subindex, int length, int value, CanPacket canObj)
        {
            canObj.Data[0] = (byte)SdoHeaderbyte.MakeInitExpSdoDlReq(length);
            canObj.Data[1] = (byte)(index & 0x00ff);
            canObj.Data[2] = (byte)((index >> 8) & 0x00ff);
            canObj.Data[3] = (byte)subindex;
            canObj.Data[4] = 0;
            canObj.Data[5] = 0;
            canObj.Data[6] = 0;
            canObj.Data[7] = 0;
            for (int i = 0; i < length; i++)
            {
                canObj.Data[4 + i] = (byte)((value >> (i << 3)) & 0x00ff);
            }
            // Requests go to the SdoRx base plus the node id, and the frame is always sent as 8
            // bytes.
            canObj.CobId = CanOpenFunctionCodes.SdoRx + nodeId;
            canObj.DataLength = 8;
        }

        /// <summary>
        /// Builds the initiate frame of a segmented download, with the total size in bytes 4–7
        /// little-endian; a size of 300 (0x12C) gives 2C 01 00 00.
        /// </summary>
        private void sdoNormDlToCan(int nodeId, int index, int subindex, int dataLength, CanPacket canObj)
        {
            canObj.Data[0] = (byte)SdoHeaderbyte.MakeInitNormSdoDlReq();
            canObj.Data[1] = (byte)(index & 0x00ff);
            canObj.Data[2] = (byte)((index >> 8) & 0x00ff);
            canObj.Data[3] = (byte)subindex;
            canObj.Data[4] = (byte)(dataLength & 0x00ff);
            canObj.Data[5] = (byte)((dataLength >> 8) & 0x00ff);
            canObj.Data[6] = (byte)((dataLength >> 16) & 0x00ff);
            canObj.Data[7] = (byte)((dataLength >> 24) & 0x00ff);
            canObj.CobId = CanOpenFunctionCodes.SdoRx + nodeId;
            canObj.DataLength = 8;
        }
        /// <summary>
        /// Advanced only when sequence numbers are enabled; as a ushort it wraps from 65535 back to
        /// 0.
        /// </summary>
        ushort sdoReadRequestSequence;
        private void sdoUlToCan(int nodeId, int index, int subindex, CanPacket canObj)
        {
            canObj.Data[0] = (byte)SdoHeaderbyte.MakeInitSdoUlReq();
            canObj.Data[1] = (byte)(index & 0x00ff);
            canObj.Data[2] = (byte)((index >> 8) & 0x00ff);
            canObj.Data[3] = (byte)subindex;
            if (addSequenceToSdoReadRequests)
            {
                // Bytes 4–5 get a fixed marker and bytes 6–7 the sequence big-endian, unlike the
                // index; sequence 0x0102 gives AA AA 01 02.
                canObj.Data[4] = 0xAA;
                canObj.Data[5] = 0xAA;
                canObj.Data[6] = (byte)((sdoReadRequestSequence >> 8) & 0x00ff);
                canObj.Data[7] = (byte)((sdoReadRequestSequence >> 0) & 0x00ff);
                sdoReadRequestSequence++;
            }
            else
            {
                canObj.Data[4] = 0;
                canObj.Data[5] = 0;
                canObj.Data[6] = 0;
                canObj.Data[7] = 0;
            }
            canObj.CobId = CanOpenFunctionCodes.SdoRx + nodeId;
            canObj.DataLength = 8;
        }

        private void sdoSegUlToCan(int nodeId, bool toggleBit, CanPacket canObj)
        {
            // Only the header carries information here, namely the toggle bit; all other bytes are
            // zero.
            canObj.Data[0] = (byte)SdoHeaderbyte.MakeSegSdoUlReq(toggleBit);
            canObj.Data[1] = 0;
            canObj.Data[2] = 0;
            canObj.Data[3] = 0;
            canObj.Data[4] = 0;
            canObj.Data[5] = 0;
            canObj.Data[6] = 0;
            canObj.Data[7] = 0;
            canObj.CobId = CanOpenFunctionCodes.SdoRx + nodeId;
            canObj.DataLength = 8;
        }

        private void sdoSegDlToCan(int nodeId, bool lastSeg, bool toggleBit, byte[] buffer, int offset, int dataLength, CanPacket canObj)
        {
            // Copies dataLength bytes from buffer starting at offset into bytes 1 onward; bytes
            // past them stay zero, and the header encodes the last-segment flag, the count and the
            // toggle.
            canObj.Data[0] = (byte)SdoHeaderbyte.MakeSegSdoDlReq(lastSeg, dataLength, toggleBit);
            canObj.Data[1] = 0;
            canObj.Data[2] = 0;
            canObj.Data[3] = 0;
            canObj.Data[4] = 0;
            canObj.Data[5] = 0;
            canObj.Data[6] = 0;
            canObj.Data[7] = 0;
            for (int i = 0; i < dataLength; i++)
            {
                canObj.Data[i + 1] = buffer[i + offset];
            }
            canObj.CobId = CanOpenFunctionCodes.SdoRx + nodeId;
            canObj.DataLength = 8;
        }

        private bool proccessRxCanMessage(CanPacket canPacket)
        {
            // Runs under filterLockObj so testing and clearing the filter cannot interleave with a
            // caller arming it. Returns true when the frame satisfied the pending request.
            bool retVal = false;
            lock (filterLockObj)
            {
                if (msgFilter.CompareToFilter(canPacket))
                {
                    // An Rx log entry is built only when some log will take it.
                    if (logToFile || (logOption & LogTypes.CanRx) > 0)
                    {
                        CanPacketLog entry = new CanPacketLog();
                        entry.MsgType = MessageTypes.Rx;
                        entry.Timestamp = stopWatch.Elapsed;
                        entry.CanPacket.CobId = canPacket.CobId;
                        entry.CanPacket.DataLength = canPacket.DataLength;
                        // Copies only the received bytes, so the logged packet reflects
                        // DataLength.
                        Array.Copy(canPacket.Data, 0, entry.CanPacket.Data, 0, canPacket.DataLength);
                        if ((logOption & LogTypes.CanRx) > 0)
                        {
                            addPacketLogEntry(entry);
                        }
                        if (logToFile)
                        {
                            packetFileLog.Enqueue(entry);
                        }
                    }
                    // The frame is copied before the event is set so the waiting caller reads a
                    // complete packet.
                    matchedCanPacket.CobId = canPacket.CobId;
                    canPacket.Data.CopyTo(matchedCanPacket.Data, 0);
                    matchedCanPacket.DataLength = canPacket.DataLength;
                    // This thread already holds filterLockObj and Monitor locks are reentrant, so
                    // this does not block.
                    lock (filterLockObj)
                    {
                        // Clearing before Set means a second identical frame is treated as
                        // asynchronous, and each segmented round must re-arm the filter before
                        // sending.
                        msgFilter.ClearFilter();
                        matchToFilter.Set();
                    }
                    retVal = true;
                }
                else
                {
                    // The async entry is always built, even with logging off, because the event
                    // arguments carry it.
                    CanPacketLog entry = new CanPacketLog();
                    entry.MsgType = MessageTypes.AsyncRx;
                    entry.Timestamp = stopWatch.Elapsed;
                    entry.CanPacket.CobId = canPacket.CobId;
                    entry.CanPacket.DataLength = canPacket.DataLength;
                    Array.Copy(canPacket.Data, 0, entry.CanPacket.Data, 0, canPacket.DataLength);
                    if ((logOption & LogTypes.CanAsyncRx) > 0)
                    {
                        addPacketLogEntry(entry);
                    }
                    if (logToFile)
                    {
                        packetFileLog.Enqueue(entry);
                    }
                    // Raised after logging, still inside filterLockObj.
                    onAsyncCanRx(new AsyncCanRxEventArgs(entry));
                }
            }
            return retVal;
        }

        /// <summary>
        /// Each round re-arms the filter with only the COB-ID, sends an upload request carrying the
        /// current toggle and waits for the reply. Its payload is appended at the running offset
        /// dataLength, and the loop ends when the reply's C bit is set. buffer must be large enough
        /// for the whole object.
        /// </summary>
        private void uploadSegmentedSdo(int nodeId, int index, int subindex, out int dataLength, byte[] data, int timeout)
        {
            bool toggleBit = false;
            int sdoCmdSpecifier = 0;
            CanPacket txPacket = new CanPacket();
            SdoPacket sdoRxPacket;
            SdoSegment sdoSeg = new SdoSegment();
            SdoHeaderbyte.SdoSegHeaderbyte sdoSegHeaderbyte = new SdoHeaderbyte.SdoSegHeaderbyte();
            dataLength = 0;
            do
            {
                lock (filterLockObj)
                {
                    msgFilter.CobId = CanOpenFunctionCodes.SdoTx + nodeId;
                    msgFilter.FilterEnabled = true;
                }
                sdoSegUlToCan(nodeId, toggleBit, txPacket);
                sendCan(txPacket.CobId, txPacket.Data, txPacket.DataLength);

                // The timeout is in milliseconds; Timeout.Infinite (-1) waits without limit.
                if (matchToFilter.WaitOne(timeout, false))
                {
                    // Received Message
                    sdoCmdSpecifier = SdoHeaderbyte.ExtractCmdSpecifier(matchedCanPacket.Data[0]);
                    switch (sdoCmdSpecifier)
                    {
                        case SdoCmdSpecifiers.SegUlResp:
                            break;
                        case SdoCmdSpecifiers.Abort:
                            sdoRxPacket = new SdoPacket();
                            CanToSdo(matchedCanPacket.CobId, matchedCanPacket.Data, matchedCanPacket.DataLength, sdoRxPacket);
                            throw new SdoAbortException(string.Format("{0} 0x{1:X8}\r\n{2}.", strings.AbortTransferException, sdoRxPacket.Data, SdoAbortCode.GetAbortCodeDescription((uint)sdoRxPacket.Data)), (uint)sdoRxPacket.Data);
                        default:
                            throw new CmdSpecifierException(strings.CmdSpecifierException + " 0x" + sdoCmdSpecifier.ToString("X"));
                    }
                    canToSdoSeg(matchedCanPacket.CobId, matchedCanPacket.Data, matchedCanPacket.DataLength, sdoSeg);
                    // Array.Copy throws ArgumentException when data lacks room for this segment.
                    Array.Copy(sdoSeg.Data, 0, data, dataLength, sdoSeg.DataLength);
                    dataLength += sdoSeg.DataLength;
                    sdoSegHeaderbyte.Value = sdoSeg.Headerbyte;
                    // The reply's toggle must equal the one just sent: 0 for the first segment, 1
                    // for the second, and so on.
                    if (sdoSegHeaderbyte.T != Convert.ToInt32(toggleBit))
                    {
                        throw new CanOpenException(strings.ToggleBitError);
                    }
                    toggleBit = !toggleBit;
                }
                else
                {
                    // Timeout
                    throw new CanOpenTimeoutException(strings.CanOpenTimeoutException);
                }
            }
            while (sdoSegHeaderbyte.C == 0);
        }

        private void downloadSegmentedSdo(int nodeId, int index, int subindex, int dataLength, byte[] data, int timeout)
        {
            // The toggle starts at 0 for the first segment and flips after each accepted reply.
            bool toggleBit = false;
            int sdoCmdSpecifier = 0;
            int i = 0;
            CanPacket txPacket = new CanPacket();
            SdoPacket sdoRxPacket;
            SdoSegment sdoSeg = new SdoSegment();
            SdoHeaderbyte.SdoSegHeaderbyte sdoSegHeaderbyte = new SdoHeaderbyte.SdoSegHeaderbyte();
            // Splits data into segments of up to 7 bytes; 17 bytes are sent as 7, 7 and 3, only
            // the last marked as final. A dataLength of 0 sends nothing.
            while (i < dataLength)
            {
                // Prepare Filter
                lock (filterLockObj)
                {
                    msgFilter.CobId = CanOpenFunctionCodes.SdoTx + nodeId;
                    msgFilter.FilterEnabled = true;
                }
                // Prepare the segment.
                bool done = false; int dlSize = 0;
                // More than 7 bytes left means a full, non-final segment.
                if (dataLength - i > 7)
                {
                    done = false; dlSize = 7;
                }
                else
                {
                    done = true; dlSize = dataLength - i;
                }
                sdoSegDlToCan(nodeId, done, toggleBit, data, i, dlSize, txPacket);

                // Send the request.
                sendCan(txPacket.CobId, txPacket.Data, txPacket.DataLength);

                // Expect an answer.
                if (matchToFilter.WaitOne(timeout, false))
                {
                    // Received Message
                    sdoCmdSpecifier = SdoHeaderbyte.ExtractCmdSpecifier(matchedCanPacket.Data[0]);
                    switch (sdoCmdSpecifier)
                    {
                        case SdoCmdSpecifiers.SegDlResp:
                            break;
                        case SdoCmdSpecifiers.Abort:
                            sdoRxPacket = new SdoPacket();
                            CanToSdo(matchedCanPacket.CobId, matchedCanPacket.Data, matchedCanPacket.DataLength, sdoRxPacket);
                            throw new SdoAbortException(string.Format("{0} 0x{1:X8}\r\n{2}.", strings.AbortTransferException, sdoRxPacket.Data, SdoAbortCode.GetAbortCodeDescription((uint)sdoRxPacket.Data)), (uint)sdoRxPacket.Data);
                        default:
                            throw new CmdSpecifierException(strings.CmdSpecifierException + " 0x" + sdoCmdSpecifier.ToString("X"));
                    }
                    canToSdoSeg(matchedCanPacket.CobId, matchedCanPacket.Data, matchedCanPacket.DataLength, sdoSeg);
                    sdoSegHeaderbyte.Value = sdoSeg.Headerbyte;
                    // The offset advances only after a valid reply, before the toggle is checked.
                    i = i + dlSize;
                    if (sdoSegHeaderbyte.T != Convert.ToInt32(toggleBit))
                    {
                        throw new CanOpenException(strings.ToggleBitError);
                    }
                    toggleBit = !toggleBit;
                }
                else
                {
                    // Timeout
                    throw new CanOpenTimeoutException(strings.CanOpenTimeoutException);
                }
            }
        }
        #endregion privateMethods

        #region eventhandling

        private void onRxError(ExceptionEventArgs e)
        {
            // Handlers run on whichever thread reports the error, the receive thread or the file
            // thread.
            if (RxError != null)
            {
                RxError(this, e);
            }
        }

        private void onConnectionLost(EventArgs e)
        {
            if (ConnectionLost != null)
            {
                ConnectionLost(this, e);
            }
        }
        #endregion eventhandling

        #region workerThreadMethods
        /// <summary>
        /// Reads until Stop clears the flag or the connection closes. The 8-byte buffer is reused
        /// and copied into a fresh CanPacket for each frame.
        /// </summary>
        private void readCanMessages()
        {
            int cobId = 0;
            byte[] data = new byte[8];
            int dataLength = 0;
            while (rxThreadRun && canTransProt.Connection.IsOpen)
            {
                try
                {
                    // A packet is built only when ReadCan reports a frame.
                    if (canTransProt.ReadCan(out cobId, data, out dataLength))
                    {
                        CanPacket canPacket = new CanPacket();
                        canPacket.CobId = cobId;
                        data.CopyTo(canPacket.Data, 0);
                        canPacket.DataLength = dataLength;
                        proccessRxCanMessage(canPacket);
                    }
                }
                catch (ThreadAbortException)
                {
                    // ignore exceptions
                }
                catch (Exception e)
                {
                    // Errors after Stop has cleared the flag raise nothing. With the connection
                    // closed, ConnectionLost is raised and the loop then exits because IsOpen is
                    // false.
                    if (rxThreadRun)
                    {
                        if (canTransProt.Connection.IsOpen)
                        {
                            onRxError(new ExceptionEventArgs(e));
                        }
                        else
                        {
                            onConnectionLost(new EventArgs());
                        }
                    }
                }
            }
        }

        private void sendCan(int cobId, byte[] data, int dataLength)
        {
            // The frame is sent before logging, so a send that throws leaves no Tx entry.
            canTransProt.SendCan(cobId, data, dataLength);
            if (logToFile || ((logOption & LogTypes.CanTx) > 0))
            {
                CanPacketLog entry = new CanPacketLog();
                entry.MsgType = MessageTypes.Tx;
                entry.Timestamp = stopWatch.Elapsed;
                entry.CanPacket.CobId = cobId;
                entry.CanPacket.DataLength = dataLength;
                Array.Copy(data, 0, entry.CanPacket.Data, 0, dataLength);
                if ((logOption & LogTypes.CanTx) > 0)
                {
                    addPacketLogEntry(entry);
                }
                if (logToFile)
                {
                    packetFileLog.Enqueue(entry);
                }
            }
        }

        public void SendCan(int cobId, byte[] data, int dataLength)
        {
            // Takes lockObj, so a raw frame waits for any pending SDO exchange; its replies reach
            // AsyncCanRx unless they match an armed filter.
            lock (lockObj)
            {
                sendCan(cobId, data, dataLength);
            }
        }
        #endregion workerThreadMethods

        #region publicMethods

        public void Connect(VelbeFen.Communication.CommunicationSettingsBase commSettings, int canBaudrate)
        {
            lock (lockObj)
            {
                if (!started)
                {
                    // commSettings must be the settings type each transport casts to, otherwise
                    // InvalidCastException is thrown; the serial transport opens without a baud
                    // rate.
                    switch (canProtocolType)
                    {
                        case CanTransportProtocolType.CanOverBep2:
                            canTransProt = new CanOverBep2Protocol((CommSerialPortSettings)commSettings);
                            canTransProt.Open();
                            break;
                        case CanTransportProtocolType.CanOverHorch:
                            canTransProt = new CanOverHorchProtocol((CommTcpIpSettings)commSettings);
                            ((CanOverHorchProtocol)canTransProt).Open(canBaudrate);
                            break;
                        case CanTransportProtocolType.CanOverIxxat:
                            canTransProt = new CanOverIxxatProtocol((CommTcpIpSettings)commSettings);
                            ((CanOverIxxatProtocol)canTransProt).Open(canBaudrate);
                            break;
                        case CanTransportProtocolType.CanOverHid:
                            canTransProt = new CanOverHidProtocol((CommUsbHidSettings)commSettings);
                            ((CanOverHidProtocol)canTransProt).Open(canBaudrate);
                            // The receive thread starts only after this 500 ms pause.
                            Thread.Sleep(500);
                            break;
                    }
                    // Timestamps in both logs count from here.
                    stopWatch.Reset();
                    stopWatch.Start();
                    runRxThread();
                    // The file thread starts only when EnableLogging ran before this call.
                    if (logToFile)
                        runFileThread();

                    // Set only after opening succeeded; if Open throws, started stays false and
                    // Connect can be called again.
                    started = true;
                }
                else
                {
                    throw new InvalidOperationException(strings.AlreadyConnected);
                }
            }
        }

        private void runRxThread()
        {
            ThreadStart readCanMessagesDelegate = new ThreadStart(readCanMessages);
            rxThread = new Thread(readCanMessagesDelegate);
            // A background thread does not keep the process alive.
            rxThread.IsBackground = true;
            // Set before Start so the loop does not see false and exit at once.
            rxThreadRun = true;
            rxThread.Start();
        }

        private void runFileThread()
        {
            ThreadStart loggingDelegate = new ThreadStart(loggingThreadRunner);
            fileThread = new Thread(loggingDelegate);
            fileThread.IsBackground = true;
            // Set before Start for the same reason as the receive flag.
            fileThreadRun = true;
            fileThread.Start();
        }

        public void Stop()
        {
            lock (lockObj)
            {
                // Does nothing when not connected.
                if (started)
                {
                    // Clears the flag first, then closes the transport so a blocked read returns.
                    // The receive thread gets 100 ms to exit before it is aborted.
                    rxThreadRun = false;
                    canTransProt.Close();
                    canTransProt.Dispose();
                    canTransProt = null;
                    if (!rxThread.Join(100))
                    {
                        rxThread.Abort();
                    }
                    rxThread = null;

                    started = false;
                    stopWatch.Stop();
                    // The file thread gets 500 ms to drain its queue before it is aborted.
                    if (fileThreadRun)
                    {
                        fileThreadRun = false;
                        if (!fileThread.Join(500))
                        {
                            fileThread.Abort();
                        }
                        fileThread = null;
                    }
                }
            }
        }

        /// <summary>
        /// Expedited download of up to four bytes. The filter accepts only a reply on SdoTx plus
        /// nodeId that echoes the request's index and subindex in bytes 1–3.
        /// </summary>
        public void SdoDl(int nodeId, int index, int subindex, int length, int value, int timeout)
        {
            lock (lockObj)
            {
                int sdoCmdSpecifier;
                try
                {
                    sdoDlToCan(nodeId, index, subindex, length, value, canPacket);
                    lock (filterLockObj)
                    {
                        msgFilter.CobId = CanOpenFunctionCodes.SdoTx + nodeId;
                        msgFilter.FilterMask[1] = true;
                        msgFilter.FilterMask[2] = true;
                        msgFilter.FilterMask[3] = true;
                        // The filter values are copied from the frame just built, so they always
                        // carry the index little-endian and the subindex.
                        msgFilter.FilterValues[1] = canPacket.Data[1];
                        msgFilter.FilterValues[2] = canPacket.Data[2];
                        msgFilter.FilterValues[3] = canPacket.Data[3];
                        msgFilter.FilterEnabled = true;
                    }
                    // Send the request.
                    sendCan(canPacket.CobId, canPacket.Data, canPacket.DataLength);

                    // Expect an answer.
                    if (matchToFilter.WaitOne(timeout, false))
                    {
                        // Received Message
                        sdoCmdSpecifier = SdoHeaderbyte.ExtractCmdSpecifier(matchedCanPacket.Data[0]);
                        switch (sdoCmdSpecifier)
                        {
                            // On success the receive thread has already cleared the filter and
                            // consumed nothing more, so no cleanup is needed here.
                            case SdoCmdSpecifiers.InitSdoDlResp:
                                break;
                            case SdoCmdSpecifiers.Abort:
                                lock (filterLockObj)
                                {
                                    msgFilter.ClearFilter();
                                    // Reset after clearing drops any Set made between the match
                                    // and this point, so it cannot release the next request's
                                    // wait.
                                    matchToFilter.Reset();
                                }
                                SdoPacket sdoRxPacket = new SdoPacket();
                                CanToSdo(matchedCanPacket.CobId, matchedCanPacket.Data, matchedCanPacket.DataLength, sdoRxPacket);
                                throw new SdoAbortException(string.Format("{0} 0x{1:X8}\r\n{2}.", strings.AbortTransferException, sdoRxPacket.Data, SdoAbortCode.GetAbortCodeDescription((uint)sdoRxPacket.Data)), (uint)sdoRxPacket.Data);
                            default:
                                throw new CmdSpecifierException(strings.CmdSpecifierException + " 0x" + sdoCmdSpecifier.ToString("X"));
                        }
                    }
                    else
                    {
                        // Timeout
                        lock (filterLockObj)
                        {
                            // Clearing and then resetting means a reply arriving just after the
                            // timeout cannot release the next request's wait.
                            msgFilter.ClearFilter();
                            matchToFilter.Reset();
                        }
                        throw new CanOpenTimeoutException(strings.CanOpenTimeoutException);
                    }
                }
                finally
                {
                    // Runs on every path so stale reply bytes never reach the next call.
                    clearMatchedCanPacket();
                }
            }
        }

        /// <summary>
        /// Expedited upload; returns the value decoded by CanToSdo, so a reply with header 0x4B and
        /// bytes 34 12 returns 0x1234.
        /// </summary>
        public int SdoUl(int nodeId, int index, int subindex, int timeout)
        {
            int sdoCmdSpecifier;
            int retVal = 0;
            lock (lockObj)
            {
                try
                {
                    sdoUlToCan(nodeId, index, subindex, canPacket);
                    SdoPacket sdoRxPacket;
                    lock (filterLockObj)
                    {
                        msgFilter.CobId = CanOpenFunctionCodes.SdoTx + nodeId;
                        msgFilter.FilterMask[1] = true;
                        msgFilter.FilterMask[2] = true;
                        msgFilter.FilterMask[3] = true;
                        msgFilter.FilterValues[1] = canPacket.Data[1];
                        msgFilter.FilterValues[2] = canPacket.Data[2];
                        msgFilter.FilterValues[3] = canPacket.Data[3];
                        msgFilter.FilterEnabled = true;
                    }
                    // Send the request.
                    sendCan(canPacket.CobId, canPacket.Data, canPacket.DataLength);

                    // Expect an answer.
                    if (matchToFilter.WaitOne(timeout, false))
                    {
                        // Received Message
                        sdoRxPacket = new SdoPacket();
                        CanToSdo(matchedCanPacket.CobId, matchedCanPacket.Data, matchedCanPacket.DataLength, sdoRxPacket);
                        sdoCmdSpecifier = SdoHeaderbyte.ExtractCmdSpecifier(matchedCanPacket.Data[0]);
                        // Anything other than an initiate-upload response disarms the filter and
                        // throws: SdoAbortException for an abort, CmdSpecifierException otherwise.
                        if (sdoCmdSpecifier != SdoCmdSpecifiers.InitSdoUlResp)
                        {
                            lock (filterLockObj)
                            {
                                msgFilter.ClearFilter();
                                matchToFilter.Reset();
                            }
                            if (sdoCmdSpecifier == SdoCmdSpecifiers.Abort)
                            {
                                throw new SdoAbortException(string.Format("{0} 0x{1:X8}\r\n{2}.", strings.AbortTransferException, sdoRxPacket.Data, SdoAbortCode.GetAbortCodeDescription((uint)sdoRxPacket.Data)), (uint)sdoRxPacket.Data);
                            }
                            else
                            {
                                throw new CmdSpecifierException(strings.CmdSpecifierException + " 0x" + sdoCmdSpecifier.ToString("X"));
                            }
                        }
                        retVal = sdoRxPacket.Data;
                    }
                    else
                    {
                        lock (filterLockObj)
                        {
                            msgFilter.ClearFilter();
                            matchToFilter.Reset();
                        }
                        throw new CanOpenTimeoutException(strings.CanOpenTimeoutException);
                    }
                    return retVal;
                }
                finally
                {
                    clearMatchedCanPacket();
                }
            }
        }

        /// <summary>
        /// Sends without arming a filter or waiting; the server's reply is raised through
        /// AsyncCanRx unless another request's filter catches it.
        /// </summary>
        public void UnattendedSdoDl(int nodeId, int index, int subindex, int length, int value)
        {
            lock (lockObj)
            {
                sdoDlToCan(nodeId, index, subindex, length, value, canPacket);
                // Send the request.
                sendCan(canPacket.CobId, canPacket.Data, canPacket.DataLength);
            }
        }

        /// <summary>
        /// Same fire-and-forget pattern as UnattendedSdoDl, for an upload request.
        /// </summary>
        public void UnattendedSdoUl(int nodeId, int index, int subindex)
        {
            lock (lockObj)
            {
                sdoUlToCan(nodeId, index, subindex, canPacket);
                // Send the request.
                sendCan(canPacket.CobId, canPacket.Data, canPacket.DataLength);
            }
        }

        /// <summary>
        /// Handles both reply forms of an upload. An expedited reply is unpacked directly into
        /// buffer; a segmented one announces the size, and uploadSegmentedSdo then fetches the
        /// segments.
        /// </summary>
        public void SegmentedSdoUl(int nodeId, int index, int subindex, out int length, byte[] buffer, int timeout)
        {
            int sdoCmdSpecifier;
            SdoPacket sdoRxPacket;
            SdoHeaderbyte.InitSdoUlDlHeaderbyte sdoUlHeaderbyte = new SdoHeaderbyte.InitSdoUlDlHeaderbyte();
            lock (lockObj)
            {
                try
                {
                    length = 0;
                    sdoUlToCan(nodeId, index, subindex, canPacket);
                    lock (filterLockObj)
                    {
                        msgFilter.CobId = CanOpenFunctionCodes.SdoTx + nodeId;
                        msgFilter.FilterMask[1] = true;
                        msgFilter.FilterMask[2] = true;
                        msgFilter.FilterMask[3] = true;
                        msgFilter.FilterValues[1] = canPacket.Data[1];
                        msgFilter.FilterValues[2] = canPacket.Data[2];
                        msgFilter.FilterValues[3] = canPacket.Data[3];
                        msgFilter.FilterEnabled = true;
                    }
                    // Send the request.
                    sendCan(canPacket.CobId, canPacket.Data, canPacket.DataLength);

                    // Expect an answer.
                    if (matchToFilter.WaitOne(timeout, false))
                    {
                        // Received Message
                        sdoCmdSpecifier = SdoHeaderbyte.ExtractCmdSpecifier(matchedCanPacket.Data[0]);
                        switch (sdoCmdSpecifier)
                        {
                            case SdoCmdSpecifiers.InitSdoUlResp:
                                break;
                            case SdoCmdSpecifiers.Abort:
                                sdoRxPacket = new SdoPacket();
                                CanToSdo(matchedCanPacket.CobId, matchedCanPacket.Data, matchedCanPacket.DataLength, sdoRxPacket);
                                throw new SdoAbortException(string.Format("{0} 0x{1:X8}\r\n{2}.", strings.AbortTransferException, sdoRxPacket.Data, SdoAbortCode.GetAbortCodeDescription((uint)sdoRxPacket.Data)), (uint)sdoRxPacket.Data);
                            default:
                                throw new CmdSpecifierException(strings.CmdSpecifierException + " 0x" + sdoCmdSpecifier.ToString("X"));
                        }
                        sdoRxPacket = new SdoPacket();
                        CanToSdo(matchedCanPacket.CobId, matchedCanPacket.Data, matchedCanPacket.DataLength, sdoRxPacket);
                        sdoUlHeaderbyte.Value = matchedCanPacket.Data[0];
                        // Expedited with size: header 0x4B gives length 2, and data 34 12 becomes
                        // buffer[0] = 0x34, buffer[1] = 0x12.
                        if (sdoUlHeaderbyte.E == 1 && sdoUlHeaderbyte.S == 1)
                        {
                            length = sdoRxPacket.DataLength;
                            for (int i = 0; i < length; i++)
                            {
                                buffer[i] = (byte)((sdoRxPacket.Data >> (i << 3)) & 0x000000ff);
                            }
                        }
                        // With E = 0 the reply's four data bytes hold the announced size, and the
                        // uploaded total must equal it. When E = 1 and S = 0 neither branch runs
                        // and length stays 0.
                        if (sdoUlHeaderbyte.E == 0)
                        {
                            int inLength = sdoRxPacket.Data;
                            uploadSegmentedSdo(nodeId, index, subindex, out length, buffer, timeout);
                            if (length != inLength)
                            {
                                throw new CanOpenException(strings.InvalidSdoUlLength);
                            }
                        }
                    }
                    else
                    {
                        // Timeout
                        throw new CanOpenTimeoutException(strings.CanOpenTimeoutException);
                    }
                }
                finally
                {
                    // Unlike SdoDl and SdoUl, the filter is disarmed and the event reset on every
                    // path, success included.
                    lock (filterLockObj)
                    {
                        msgFilter.ClearFilter();
                        matchToFilter.Reset();
                    }
                    clearMatchedCanPacket();
                }
            }
        }

        /// <summary>
        /// Sends the initiate frame with the total size, waits for its acknowledgement, then sends
        /// the data in segments.
        /// </summary>
        public void SegmentedSdoDl(int nodeId, int index, int subindex, int length, byte[] buffer, int timeout)
        {
            int sdoCmdSpecifier;
            SdoPacket sdoRxPacket;
            lock (lockObj)
            {
                try
                {
                    sdoNormDlToCan(nodeId, index, subindex, length, canPacket);
                    lock (filterLockObj)
                    {
                        msgFilter.CobId = CanOpenFunctionCodes.SdoTx + nodeId;
                        msgFilter.FilterMask[1] = true;
                        msgFilter.FilterMask[2] = true;
                        msgFilter.FilterMask[3] = true;
                        msgFilter.FilterValues[1] = canPacket.Data[1];
                        msgFilter.FilterValues[2] = canPacket.Data[2];
                        msgFilter.FilterValues[3] = canPacket.Data[3];
                        msgFilter.FilterEnabled = true;
                    }
                    // Send the request.
                    sendCan(canPacket.CobId, canPacket.Data, canPacket.DataLength);

                    // Expect an answer.
                    if (matchToFilter.WaitOne(timeout, false))
                    {
                        // Received Message
                        sdoCmdSpecifier = SdoHeaderbyte.ExtractCmdSpecifier(matchedCanPacket.Data[0]);
                        switch (sdoCmdSpecifier)
                        {
                            case SdoCmdSpecifiers.InitSdoDlResp:
                                break;
                            case SdoCmdSpecifiers.Abort:
                                sdoRxPacket = new SdoPacket();
                                CanToSdo(matchedCanPacket.CobId, matchedCanPacket.Data, matchedCanPacket.DataLength, sdoRxPacket);
                                throw new SdoAbortException(string.Format("{0} 0x{1:X8}\r\n{2}.", strings.AbortTransferException, sdoRxPacket.Data, SdoAbortCode.GetAbortCodeDescription((uint)sdoRxPacket.Data)), (uint)sdoRxPacket.Data);
                            default:
                                throw new CmdSpecifierException(strings.CmdSpecifierException + " 0x" + sdoCmdSpecifier.ToString("X"));
                        }
                        // The receive thread cleared the filter on the acknowledgement;
                        // downloadSegmentedSdo re-arms it for each segment.
                        downloadSegmentedSdo(nodeId, index, subindex, length, buffer, timeout);
                    }
                    else
                    {
                        // Timeout
                        throw new CanOpenTimeoutException(strings.CanOpenTimeoutException);
                    }
                }
                finally
                {
                    lock (filterLockObj)
                    {
                        msgFilter.ClearFilter();
                        matchToFilter.Reset();
                    }
                    clearMatchedCanPacket();
                }
            }
        }

        public void SendNmt(int nodeId, NmtCommands nmtCmd)
        {
            lock (lockObj)
            {
                // NMT frame of two bytes: the command, then the node id, with the cast keeping
                // only its low 8 bits. No reply is awaited.
                byte[] data = new byte[2];
                data[0] = (byte)nmtCmd;
                data[1] = (byte)nodeId;
                sendCan(CanOpenFunctionCodes.NmtHost, data, 2);
            }
        }
        #endregion publicMethods

        /// <summary>
        /// Zeroes all eight data bytes; callers run it in finally while lockObj is still held.
        /// </summary>
        private void clearMatchedCanPacket()
        {
            matchedCanPacket.CobId = 0;
            matchedCanPacket.DataLength = 0;
            for (int i = 0; i < 8; i++)
            {
                matchedCanPacket.Data[i] = 0;
            }
        }

    }
    #endregion class CanOpen
}
