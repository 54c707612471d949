// Stand-in for the HTTP API of the local licence service (the Windows service the installer sets
// up): GET /api tells its version, POST /api/uploadstats takes usage statistics.
using System;
using System.Net;
using System.Text;

namespace VendorServer
{
    internal static class LicenceServiceApi
    {
        /// <summary>
        /// The answer to a request, or null for a path the service does not serve.
        /// </summary>
        internal static byte[] Answer(HttpListenerRequest request)
        {
            if (request.HttpMethod == "GET" && request.Url.AbsolutePath.Equals("/api", StringComparison.OrdinalIgnoreCase))
            {
                return Encoding.UTF8.GetBytes($"{{\"version\": \"{DownloadServer.LicenseServiceVersion}\"}}");
            }
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath.Equals("/api/uploadstats", StringComparison.OrdinalIgnoreCase))
            {
                return new byte[0];
            }
            return null;
        }
    }
}
