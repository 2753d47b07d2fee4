/*
 * Stand-in for the insulation monitors on the RS-485 bus, for use without hardware. It serves the
 * slaves of a JSON config on one end of a pty pair while the program opens the other end:
 *
 *   socat pty,raw,echo=0,link=/tmp/ttyA pty,raw,echo=0,link=/tmp/ttyB &
 *   dotnet run --project stubs/ModbusSlave -- stubs/ModbusSlave/example.json [/tmp/ttyB] [--quiet]
 *
 * The optional port path overrides "port" in the JSON. Each served request is logged to stderr
 * unless --quiet is given. Runs until Ctrl+C.
 */
using System;
using System.Linq;
using System.Threading;

namespace ModbusSlave
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            bool quiet = args.Contains("--quiet");
            string[] rest = args.Where(a => a != "--quiet").ToArray();
            if (rest.Length < 1 || rest.Length > 2)
            {
                Console.Error.WriteLine("usage: ModbusSlave <config.json> [port] [--quiet]");
                return 2;
            }

            ServerConfig config = ServerConfig.Load(rest[0]);
            string port = rest.Length == 2 ? rest[1] : config.Port;
            using (var cts = new CancellationTokenSource())
            using (var server = new SlaveServer(port, config))
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; cts.Cancel(); };
                if (!quiet) server.Log = line => Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + line);
                server.Start();
                Console.Error.WriteLine("serving slaves " + string.Join(", ", server.Slaves.Select(s => s.Address)) + " on " + port + " (Ctrl+C stops)");
                cts.Token.WaitHandle.WaitOne();
            }
            return 0;
        }
    }
}
