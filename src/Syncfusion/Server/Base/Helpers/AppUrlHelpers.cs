using System;

namespace Syncfusion.Server.Base.Helpers
{
    public static class AppUrlHelpers
    {
        /// <summary>The domain a host shares with its sibling subdomains (its last two labels), or the host
        /// itself for an IP address or a single-label host.</summary>
        public static string GetWildCardDomain(Uri uri)
        {
            var host = uri.Host;
            var labels = host.Split('.');
            if (uri.HostNameType != UriHostNameType.Dns || labels.Length < 2)
            {
                return host;
            }
            return labels[labels.Length - 2] + "." + labels[labels.Length - 1];
        }
    }
}
