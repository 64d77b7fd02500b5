// Stand-in for the unit (the device): starts UnitServer on 127.0.0.1 at the port given as the
// argument, else at the port of CORE_ADDRESS ("host:port"), else at 9700, until Ctrl+C.
using System;
using System.Threading;

namespace Unit
{
    public static class Program
    {
        public static void Main(String[] args)
        {
            String address = Environment.GetEnvironmentVariable("CORE_ADDRESS") ?? "localhost:9700";
            int port = int.Parse(args.Length > 0 ? args[0] : address.Substring(address.LastIndexOf(':') + 1));
            new UnitServer(port).Start();
            Console.WriteLine("Unit stand-in listening on 127.0.0.1:" + port + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
