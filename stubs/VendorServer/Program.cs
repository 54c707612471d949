// Starts the stand-in servers by hand: VendorServer [url] [--service-port N] [--installer-version V]
using System;
using System.Threading;

namespace VendorServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = "http://localhost:8090/";
            int servicePort = 55567;
            string installerVersion = "1.0.0.0";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--service-port") servicePort = int.Parse(args[++i]);
                else if (args[i] == "--installer-version") installerVersion = args[++i];
                else url = args[i];
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (new StubServer(url, servicePort, installerVersion))
            {
                Console.WriteLine($"Serving {url} and the licence service API on port {servicePort}; Ctrl+C stops.");
                stop.WaitOne();
            }
        }
    }
}
