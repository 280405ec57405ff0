/*
 * Builds a CanOpen wired through one of the real adapter classes to an AdapterStandIn serving a
 * CanOpenDevice at node 1, and connects it in the constructor. TCP adapter kinds get a loopback
 * listener from AdapterStandIn.ListenTcp. Bep2 and Hid get a socat pty pair, whose device end is
 * served by a background thread while the other end goes to the library. Frames arriving through
 * AsyncCanRx are queued in AsyncFrames for NextAsyncFrame; Dispose stops the CanOpen and kills
 * socat.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using CanAdapterStandIn;

namespace VelbeFen.Communication.Tests
{
    /// <summary>
    /// A CanOpen connected through a real adapter class to the stand-in adapter and device (node 1).
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public const int Timeout = 5000;
        public readonly CanOpen CanOpen;
        public readonly BlockingCollection<CanPacketLog> AsyncFrames = new BlockingCollection<CanPacketLog>();
        Process socat;

        public StandIn(CanTransportProtocolType type = CanTransportProtocolType.CanOverHorch, string logFile = null)
        {
            CanOpen = new CanOpen(type);
            // The handler is attached before Connect so no asynchronous frame is missed once the
            // connection is up.
            CanOpen.AsyncCanRx += (sender, e) => AsyncFrames.Add(e.CanPacketLog);
            if (logFile != null)
            {
                // Logging is enabled before Connect so frames are logged from the first call on.
                CanOpen.EnableLogging(logFile);
            }
            CanOpen.Connect(settings(type), 500);
        }

        CommunicationSettingsBase settings(CanTransportProtocolType type)
        {
            CanOpenDevice device = new CanOpenDevice(1);
            if (type == CanTransportProtocolType.CanOverHorch || type == CanTransportProtocolType.CanOverIxxat)
            {
                // The port returned is the one the adapter listens on, and the library connects to
                // it on the loopback address.
                int port = AdapterStandIn.ListenTcp(type == CanTransportProtocolType.CanOverHorch ? "horch" : "ixxat", device, 0);
                return new CommTcpIpSettings(IPAddress.Loopback, port);
            }
            string devEnd;
            string libEnd = PtyPair(out devEnd, out socat);
            AdapterStandIn adapter = new AdapterStandIn(type == CanTransportProtocolType.CanOverBep2 ? "bep2" : "hid", device);
            // A buffer size of 1 keeps the FileStream from holding written bytes back from the
            // pty.
            FileStream stream = new FileStream(devEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            new Thread(() => adapter.Serve(stream)) { IsBackground = true }.Start();
            if (type == CanTransportProtocolType.CanOverBep2)
            {
                return new CommSerialPortSettings(libEnd, 115200);
            }
            return new CommUsbHidSettings(libEnd);
        }

        /// <summary>
        /// Starts socat with a pty pair and returns the library's end.
        /// </summary>
        public static string PtyPair(out string devEnd, out Process socat)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string libEnd = Path.Combine(dir, "lib");
            devEnd = Path.Combine(dir, "dev");
            socat = Process.Start(new ProcessStartInfo("socat", "pty,rawer,link=" + libEnd + " pty,rawer,link=" + devEnd) { UseShellExecute = false });
            // Waits up to 100 × 100 ms = 10 s for socat to create both links; if they never
            // appear, the path is returned anyway and opening it fails later.
            for (int i = 0; i < 100 && !(File.Exists(libEnd) && File.Exists(devEnd)); i++)
            {
                Thread.Sleep(100);
            }
            return libEnd;
        }

        public CanPacketLog NextAsyncFrame()
        {
            CanPacketLog frame;
            // Gives null when no frame arrives within Timeout, so a test fails on the null instead
            // of hanging.
            return AsyncFrames.TryTake(out frame, Timeout) ? frame : null;
        }

        public void Dispose()
        {
            CanOpen.Stop();
            if (socat != null)
            {
                // socat is set only for Bep2 and Hid; killing it tears down the pty pair.
                socat.Kill();
                socat.WaitForExit();
            }
        }
    }
}
