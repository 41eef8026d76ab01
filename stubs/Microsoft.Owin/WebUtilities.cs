// Stand-in for the Microsoft.Owin package (not served here): only what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.Owin.Infrastructure
{
    public static class WebUtilities
    {
        // Appends the pairs whose value is not null, escaped, to the URI.
        public static string AddQueryString(string uri, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            var builder = new StringBuilder(uri);
            bool hasQuery = uri.IndexOf('?') >= 0;
            foreach (var pair in parameters.Where(p => p.Value != null))
            {
                builder.Append(hasQuery ? '&' : '?').Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value));
                hasQuery = true;
            }
            return builder.ToString();
        }
    }
}
