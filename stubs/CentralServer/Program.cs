// Stand-in for a host program: the central server (OCC connector) that the QuaneVex client registers with.
// Entry point: parses the options, serves http://127.0.0.1:<port>/ until Ctrl+C or SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuaneVex.Stubs.CentralServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ServerOptions options;
            try
            {
                options = ServerOptions.Parse(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ServerOptions.Usage);
                return 2;
            }

            using var server = new StandInServer(options, Console.Out);
            server.Start();
            Console.WriteLine($"central server stand-in on {server.BaseUrl} agents={server.Agents.Path} log={server.Log.Path}");
            if (string.IsNullOrEmpty(options.Customer) || string.IsNullOrEmpty(options.SecretKey))
            {
                Console.WriteLine("warning: no customer/secretKey given (--conf or --customer/--secret-key): validateSecret will fail");
            }

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            stop.Wait();
            Console.WriteLine("stopping");
            return 0;
        }
    }
}
