// Stand-in for the vendor's licence portal (authentication and the user, companies and licences
// API). A licence server is not rebuilt: this one refuses every request with 401.
using System;
using System.Net;

namespace VendorServer
{
    internal static class LicencePortal
    {
        internal static bool Handles(string path)
        {
            return path.Equals("/authentication", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase);
        }

        internal static void Answer(HttpListenerResponse response)
        {
            response.StatusCode = (int)HttpStatusCode.Unauthorized;
        }
    }
}
