/*
 * Entry point: parses the command line, initializes configuration and components, loads the plugin
 * assemblies, then runs a JANI server over either standard streams or a WebSocket. Arguments are
 * read left to right, and the first help flag or invalid argument prints a message and exits
 * before anything is initialized. Ctrl+C stops the server instead of killing the process, so Run
 * can return normally.
 */
using Pelrifen.Modularity;
using System;
using System.Globalization;

namespace Pelrifen.Server
{
    internal sealed class Program
    {
        private static void Main(string[] args)
        {
            bool server = false;
            int port = 15291;
            for (int i = 0; i < args.Length; ++i)
            {
                if (args[i] == "--help" || args[i] == "-?" || args[i] == "--?" || args[i] == "/?")
                {
                    Console.Error.WriteLine("JANI interface for the Pelrifen Toolset.");
                    Console.Error.WriteLine();
                    Console.Error.WriteLine("Usage: pelrifen [-S [port]]");
                    Console.Error.WriteLine(" -S  Start a server for JANI-over-WebSocket communication on the specified port");
                    Console.Error.WriteLine("     number, or the default port 15291 if no port is specified. If this");
                    Console.Error.WriteLine("     parameter is not given, communication over standard streams is used.");
                    return;
                }
                else if (args[i] == "-S" || args[i] == "--server")
                {
                    server = true;
                    // The port is optional: the next argument is taken as the port only if it does
                    // not start with "-". So "-S 8080" uses 8080, while "-S --help" keeps 15291
                    // and then prints help.
                    if (args.Length > i + 1 && !args[i + 1].StartsWith("-", StringComparison.Ordinal))
                    {
                        ++i;
                        // NumberStyles.None allows only digits, so "+80" or " 80" is rejected, and
                        // the range check limits the port to 1 through 65535.
                        if (!Int32.TryParse(args[i], NumberStyles.None, CultureInfo.InvariantCulture, out port) ||
                            port <= 0 || port > ushort.MaxValue)
                        {
                            Console.Error.WriteLine("Invalid port. Run pelrifen -? for help.");
                            return;
                        }
                    }
                }
                else
                {
                    Console.Error.WriteLine("Invalid parameter. Run pelrifen -? for help.");
                    return;
                }
            }
            Configuration.Initialize("Pelrifen");
            Components.Initialize();
            Components.Instance.LoadPlugin("Pelrifen.Automaton.dll");
            Components.Instance.LoadPlugin("Pelrifen.Exploration.dll");
            Components.Instance.LoadPlugin("Pelrifen.Language.dll");
            Components.Instance.LoadPlugin("Pelrifen.ModelChecking.dll");
            Components.Instance.LoadPlugin("Pelrifen.Simulation.dll");
            JaniServer janiServer;
            if (!server)
            {
                janiServer = new StandardStreamsJaniServer();
            }
            else
            {
                janiServer = new WebSocketJaniServer(port);
            }
            janiServer.Initialize();
            // Setting e.Cancel stops the runtime from terminating the process, leaving shutdown to
            // Stop and the return from Run.
            Console.CancelKeyPress += (sender, e) =>
            {
                janiServer.Stop();
                e.Cancel = true;
            };
            janiServer.Run();
        }
    }
}
