// Stand-in for the program's sign-in and sync server, which cannot be had here: starts it on the
// loopback address and port given on the command line, e.g. "SyncServer.exe 127.0.0.1 5123".
using System;
using System.Net;
using System.Threading;

namespace SyncServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            IPAddress address;
            int port;
            if (args.Length != 2 || !IPAddress.TryParse(args[0], out address) || !IPAddress.IsLoopback(address) || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("Usage: SyncServer.exe <loopback address> <port>, e.g. SyncServer.exe 127.0.0.1 5123");
                return 1;
            }

            var server = new Server(string.Format("http://{0}:{1}/", address, port));
            server.Start();
            Console.WriteLine("Sync server stand-in listening on http://{0}:{1}/", address, port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
