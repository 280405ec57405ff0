/*
 * Connects to CANopen node 1 through the adapter chosen by the first argument, then runs a fixed
 * sequence of transfers. The sequence is: reset the node, write and read back 0x2000:01, read
 * 0x1008:00, then write and read back 0x2001:00. Every received frame raised through AsyncCanRx is
 * printed by the handler. Stop runs in the finally block, so it runs even when a transfer throws.
 * The program returns 2 for an unknown adapter and 0 otherwise.
 */
using System;
using System.Net;
using System.Text;
using VelbeFen.Communication;

namespace CanOpenExample
{
    /// <summary>
    /// Talks to CANopen node 1 through the adapter named on the command line:
    /// horch HOST PORT | ixxat HOST PORT | bep2 DEVICE | hid DEVICE
    /// </summary>
    public static class Program
    {
        const int node = 1;
        const int timeout = 2000;

        public static int Main(string[] args)
        {
            CanOpen canOpen;
            CommunicationSettingsBase settings;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "horch":
                case "ixxat":
                    // Both cases share this body, and the ternary picks the protocol type from
                    // args[0].
                    canOpen = new CanOpen(args[0] == "horch" ? CanTransportProtocolType.CanOverHorch : CanTransportProtocolType.CanOverIxxat);
                    settings = new CommTcpIpSettings(IPAddress.Parse(args[1]), int.Parse(args[2]));
                    break;
                case "bep2":
                    canOpen = new CanOpen(CanTransportProtocolType.CanOverBep2);
                    // 115200 is the baud rate of the serial link to the adapter, not the CAN
                    // bitrate.
                    settings = new CommSerialPortSettings(args[1], 115200);
                    break;
                case "hid":
                    canOpen = new CanOpen(CanTransportProtocolType.CanOverHid);
                    settings = new CommUsbHidSettings(args[1]);
                    break;
                default:
                    Console.Error.WriteLine("usage: CanOpenExample horch HOST PORT | ixxat HOST PORT | bep2 DEVICE | hid DEVICE");
                    return 2;
            }

            canOpen.AsyncCanRx += (sender, e) =>
            {
                CanPacket frame = e.CanPacketLog.CanPacket;
                // Prints only the first DataLength bytes, joined by dashes. For example, COB-ID
                // 0x701 with the one byte 0x00 prints "frame 0x701: 00".
                Console.WriteLine("frame 0x{0:X3}: {1}", frame.CobId, BitConverter.ToString(frame.Data, 0, frame.DataLength));
            };
            // 500 is passed as the canBaudrate argument.
            canOpen.Connect(settings, 500);
            try
            {
                canOpen.SendNmt(node, NmtCommands.ResetNode);
                // Gives the node time to restart after ResetNode before the first SDO request.
                System.Threading.Thread.Sleep(500);

                // The value is an int, so at most 4 bytes go in this expedited write.
                canOpen.SdoDl(node, 0x2000, 1, 4, 0x12345678, timeout);
                Console.WriteLine("0x2000:01 = 0x{0:X8}", canOpen.SdoUl(node, 0x2000, 1, timeout));

                // The buffer is reused by both segmented reads. GetString uses only the length
                // bytes reported through the out parameter.
                byte[] buffer = new byte[256];
                int length;
                canOpen.SegmentedSdoUl(node, 0x1008, 0, out length, buffer, timeout);
                Console.WriteLine("device name: {0}", Encoding.ASCII.GetString(buffer, 0, length));

                // These 30 bytes exceed the four an int value can carry, so the write must be
                // segmented.
                byte[] text = Encoding.ASCII.GetBytes("a value longer than four bytes");
                canOpen.SegmentedSdoDl(node, 0x2001, 0, text.Length, text, timeout);
                canOpen.SegmentedSdoUl(node, 0x2001, 0, out length, buffer, timeout);
                Console.WriteLine("0x2001:00 = {0}", Encoding.ASCII.GetString(buffer, 0, length));
            }
            finally
            {
                canOpen.Stop();
            }
            return 0;
        }
    }
}
