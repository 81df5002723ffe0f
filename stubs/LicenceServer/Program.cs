// Stand-in for the vendor's licence service, for this machine's runs and tests: it refuses every request.
using System;
using System.Globalization;
using System.Threading;

namespace Obsaria.Stubs.LicenceServer
{
    /// <summary>
    /// Runs the refusing licence service on 127.0.0.1 until the process is stopped.
    /// Usage: <c>LicenceServer [port]</c>; no port, or 0, picks a free one.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 0;
            if (args.Length > 0 && !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                Console.Error.WriteLine("usage: LicenceServer [port]");
                return 2;
            }

            using (var server = new RefusingLicenceServer(port))
            {
                Console.WriteLine(server.BaseAddress);
                Console.WriteLine("Refusing every licence request. Set OBSARIA_LICENSE_SERVER=" + server.BaseAddress
                    + " for Obsaria; stop with Ctrl+C.");
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
