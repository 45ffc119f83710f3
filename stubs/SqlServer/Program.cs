using System;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>mono SqlServer.exe PORT DATAFOLDER: serves until stopped (Ctrl+C or SIGTERM).</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe <port> <data folder>");
                return 2;
            }
            using (var server = new Server(port, args[1]))
            {
                server.Start();
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port} (data in {server.Engine.Folder})");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
