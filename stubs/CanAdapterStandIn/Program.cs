// Stand-in: starts one CAN adapter with a CANopen device behind it, for machines that have
// neither. Usage: horch PORT | ixxat PORT | bep2 DEVICE | hid DEVICE, optionally followed by the
// node id (default 1).
using System;
using System.IO;
using System.Threading;

namespace CanAdapterStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || Array.IndexOf(new[] { "horch", "ixxat", "bep2", "hid" }, args[0]) < 0)
            {
                Console.Error.WriteLine("usage: CanAdapterStandIn horch PORT | ixxat PORT | bep2 DEVICE | hid DEVICE [NODE]");
                return 2;
            }
            CanOpenDevice device = new CanOpenDevice(args.Length > 2 ? int.Parse(args[2]) : 1);
            if (args[0] == "horch" || args[0] == "ixxat")
            {
                int port = AdapterStandIn.ListenTcp(args[0], device, int.Parse(args[1]));
                Console.WriteLine("{0} gateway listening on 127.0.0.1:{1}", args[0], port);
                Thread.Sleep(Timeout.Infinite);
            }
            Console.WriteLine("{0} adapter on {1}", args[0], args[1]);
            while (true)
            {
                // The pty stays when the library closes its end, so the next user is served too.
                new AdapterStandIn(args[0], device).Serve(new FileStream(args[1], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1));
            }
        }
    }
}
