// Stand-in for the outside licence (activation) server, which is not rebuilt: runs the refusing
// XML-RPC endpoint on this machine until stopped (Ctrl+C).
//   LicenceServer [http://127.0.0.1:<port>/]
using System;
using System.Threading;

namespace LicenceServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18443/";
            using (var server = new RefusingLicenceServer(prefix))
            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                server.Start();
                Console.WriteLine("Licence server stand-in listening on {0}; it refuses every request.", prefix);
                stop.Wait();
            }
            return 0;
        }
    }
}
