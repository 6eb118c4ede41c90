/*
 * Main picks one of two command-line modes. "scatter-plot" runs ScatterPlotter on a configuration
 * file, and "remote-worker" runs a RemoteWorkerServer until Ctrl+C cancels it. Any other argument
 * list prints the usage text and returns 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.Simulation;

namespace Pelrifen.Executable;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Only two or three arguments match, and a third one must be exactly
        // "--invariant-culture". For example, "scatter-plot cfg.json extra" falls through to the
        // usage text.
        if (args.Length >= 2 && args.Length <= 3 && args[0] == "scatter-plot" && (args.Length == 2 || args[2] == "--invariant-culture"))
        {
            try
            {
                ScatterPlotter.Run(args[1], args.Length == 3);
                return 0;
            }
            catch (Exception e) when (e is IOException || e is SerializationException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        // "*" listens on every address; an address, port or thread count that does not parse gets the usage text.
        IPAddress? ip = null;
        // NumberStyles.None rejects signs and whitespace, so "-1" for the port or thread count
        // fails to parse and leads to the usage text.
        if (args.Length == 5 && args[0] == "remote-worker" && (args[1] == "*" || IPAddress.TryParse(args[1], out ip))
            && int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out int port) && port <= IPEndPoint.MaxPort && int.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out int threads))
        {
            var server = new RemoteWorkerServer(ip, port, threads, args[4],
                (message, severity) => (severity == Severity.Info ? Console.Out : Console.Error).WriteLine(message));
            using var cts = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                cts.Cancel();
                // Setting e.Cancel keeps the process alive after Ctrl+C, so server.Run can return
                // on the cancelled token and Main returns 0.
                e.Cancel = true;
            };
            server.Run(cts.Token);
            return 0;
        }

        Console.Error.WriteLine("Usage: Pelrifen.Executable scatter-plot <configuration.json> [--invariant-culture]");
        Console.Error.WriteLine("       Pelrifen.Executable remote-worker <address|*> <port> <threads (0: all cores)> <password>");
        return 1;
    }
}
