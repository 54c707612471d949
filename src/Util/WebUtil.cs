using System;
using System.Configuration;
using ZalroTra.GuiTest.Model;

namespace ZalroTra.GuiTest.Util
{
    internal static class WebUtil
    {
        /// <summary>
        /// The link of a help or web page for one product and language: both are passed to the
        /// web site as query values.
        /// </summary>
        internal static string PrepareWebUrl(string url, ProductGroup product, string langCode)
        {
            string separator = url.Contains("?") ? "&" : "?";
            return $"{url}{separator}product={Uri.EscapeDataString(product.ToString())}&lang={Uri.EscapeDataString(langCode.ToLowerInvariant())}";
        }

        /// <summary>
        /// With the ServerUrl setting, a vendor URL gets that scheme, host and port; path and query
        /// stay. Without it the URL is returned as written.
        /// </summary>
        internal static string ToServerUrl(string url)
        {
            string server = ConfigurationManager.AppSettings["ServerUrl"];
            if (string.IsNullOrEmpty(server)) return url;
            var target = new Uri(server);
            var builder = new UriBuilder(url) { Scheme = target.Scheme, Host = target.Host, Port = target.Port };
            return builder.Uri.AbsoluteUri;
        }
    }
}
