// Stand-in for the file-sharing server: starts the Server of this folder from the command line.
using System;
using System.Linq;
using System.Threading;

namespace DentalShareServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: DentalShareServer <url prefix> <files folder> <domain\\user:password>...");
                return 2;
            }
            using (var server = new Server(args[0], args[1], args.Skip(2)))
            {
                server.Start();
                Console.WriteLine("Serving " + args[1] + " at " + args[0] + " (Ctrl+C ends it)");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
