// Stand-in for the cloud API of the product's maker (a server that cannot be had here): a small
// local HTTP server answering the requests the Api container and its sign-in client make. Each
// answer is computed from the request and from the tenant data in CloudApi.tenant.json beside it;
// what the agent posts (status, remediation results, log uploads) is kept in CloudApi.Received/.
//
//   mono CloudApi.exe [prefix]        (prefix defaults to http://127.0.0.1:5189/)
using System;
using System.Threading;

namespace CloudApi
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5189/";
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            using (var server = new CloudServer(prefix, System.IO.Path.Combine(baseDirectory, "CloudApi.tenant.json"), System.IO.Path.Combine(baseDirectory, "CloudApi.Received")))
            {
                server.Start();
                Console.WriteLine($"Cloud API stand-in listening on {prefix}");

                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
        }
    }
}
