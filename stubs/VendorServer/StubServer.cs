// Stand-in servers in one HTTP listener: the download servers and the licence portal at the
// address the installer's ServerUrl setting names, the local licence service API at its port on
// localhost.
using System;
using System.Net;
using System.Threading.Tasks;

namespace VendorServer
{
    public sealed class StubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly DownloadServer downloads;
        private readonly int servicePort;

        /// <param name="url">Where the download servers and the portal answer, e.g. http://localhost:8090/</param>
        /// <param name="servicePort">The licence service's port, as the installer computes it</param>
        /// <param name="installerVersion">DorreNia's version in the Support manifest</param>
        public StubServer(string url, int servicePort, string installerVersion)
        {
            downloads = new DownloadServer(AppDomain.CurrentDomain.BaseDirectory, url, installerVersion);
            this.servicePort = servicePort;
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Prefixes.Add($"http://localhost:{servicePort}/");
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                byte[] body = context.Request.Url.Port == servicePort ? LicenceServiceApi.Answer(context.Request) : downloads.Get(path);
                if (body != null)
                {
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else if (context.Request.Url.Port != servicePort && LicencePortal.Handles(path))
                {
                    LicencePortal.Answer(response);
                }
                else
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
            finally
            {
                response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
