// Stand-in for the i18N package (not served here): URL language prefix and [[[nugget]]] translation of responses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using i18n.Helpers;
using Newtonsoft.Json;

namespace i18n
{
    public class LocalizingModule : IHttpModule
    {
        private static readonly Regex LeadingSegment = new(@"^~/([^/]+)(/.*)?$");
        private HttpApplication _app;

        public void Init(HttpApplication context)
        {
            _app = context;
            context.BeginRequest += OnBeginRequest;
            context.PostReleaseRequestState += OnPostReleaseRequestState;
        }

        public void Dispose()
        {
            _app.BeginRequest -= OnBeginRequest;
            _app.PostReleaseRequestState -= OnPostReleaseRequestState;
        }

        private static void OnBeginRequest(object sender, EventArgs e)
        {
            var context = new HttpContextWrapper(((HttpApplication)sender).Context);
            var m = LeadingSegment.Match(context.Request.AppRelativeCurrentExecutionFilePath);
            // A path without a known language prefix is left as it is here; i18N's own module,
            // under its default URL scheme, redirects it to a prefixed URL.
            if (m.Success && LanguageHelpers.GetAppLanguages().TryGetValue(m.Groups[1].Value, out var tag))
            {
                context.RewritePath("~" + (m.Groups[2].Length > 0 ? m.Groups[2].Value : "/"), context.Request.PathInfo, context.Request.Url.Query.TrimStart('?'));
                context.SetPrincipalAppLanguageForRequest(tag);
            }
        }

        private static void OnPostReleaseRequestState(object sender, EventArgs e)
        {
            var context = new HttpContextWrapper(((HttpApplication)sender).Context);
            var response = context.Response;
            var type = response.ContentType ?? "";
            var json = type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase);
            if (json || type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
            {
                response.Filter = new NuggetFilter(response.Filter, response.ContentEncoding, Messages.For(RequestLanguage(context)), json);
            }
        }

        private static LanguageTag RequestLanguage(HttpContextBase context)
        {
            if (context.Items[HttpContextExtensions.LanguageItemKey] is LanguageTag tag && tag.IsValid())
            {
                return tag;
            }
            var cookie = context.Request.Cookies["i18n.userlangtag"];
            tag = cookie != null && cookie.Value.IsSet() ? LanguageTag.GetCachedInstance(cookie.Value) : null;
            // The browser's Accept-Language header plays no part here, unlike in i18N, which
            // consults it before falling back to the default language.
            return tag != null && tag.IsValid() ? tag : LanguageTag.GetCachedInstance(LocalizedApplication.Current.DefaultLanguage);
        }
    }

    internal static class Messages
    {
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Cache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Regex Escape = new(@"\\(.)");

        // Messages of ~/locale/<tag>/messages.po, else of ~/locale/<language>/messages.po (folder names matched ignoring case).
        public static Dictionary<string, string> For(LanguageTag tag)
        {
            return Cache.GetOrAdd(tag.ToString(), t =>
            {
                var dirs = Directory.Exists(LanguageHelpers.LocaleDirectory) ? Directory.GetDirectories(LanguageHelpers.LocaleDirectory) : new string[0];
                var dir = dirs.FirstOrDefault(d => string.Equals(Path.GetFileName(d), t, StringComparison.OrdinalIgnoreCase))
                    ?? dirs.FirstOrDefault(d => string.Equals(Path.GetFileName(d), tag.Language, StringComparison.OrdinalIgnoreCase));
                var file = dir == null ? null : Path.Combine(dir, "messages.po");
                return file != null && File.Exists(file) ? Parse(File.ReadAllLines(file, Encoding.UTF8)) : new Dictionary<string, string>();
            });
        }

        private static Dictionary<string, string> Parse(IEnumerable<string> lines)
        {
            var map = new Dictionary<string, string>();
            string id = null, str = null;
            var part = 0;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("msgid ") || line.StartsWith("msgctxt "))
                {
                    Add(map, id, str);
                    id = str = null;
                    part = line.StartsWith("msgid ") ? 1 : 0;
                    if (part == 1)
                    {
                        id = Unquote(line.Substring(6));
                    }
                }
                else if (line.StartsWith("msgstr "))
                {
                    str = Unquote(line.Substring(7));
                    part = 2;
                }
                else if (line.StartsWith("\""))
                {
                    if (part == 1)
                    {
                        id += Unquote(line);
                    }
                    else if (part == 2)
                    {
                        str += Unquote(line);
                    }
                }
                else
                {
                    part = 0;
                }
            }
            Add(map, id, str);
            return map;
        }

        private static void Add(Dictionary<string, string> map, string id, string str)
        {
            if (id.IsSet() && str.IsSet())
            {
                map[id] = str;
            }
        }

        private static string Unquote(string s)
        {
            s = s.Trim();
            s = s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
            return Escape.Replace(s, m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value);
        }
    }

    // Buffers the whole response (MemoryStream.Flush writes nothing) and writes it translated at Close.
    internal class NuggetFilter : MemoryStream
    {
        private static readonly Regex Nugget = new(@"\[\[\[(.*?)\]\]\]", RegexOptions.Singleline);
        private readonly Stream _inner;
        private readonly Encoding _encoding;
        private readonly Dictionary<string, string> _messages;
        private readonly bool _json;
        private bool _closed;

        public NuggetFilter(Stream inner, Encoding encoding, Dictionary<string, string> messages, bool json)
        {
            _inner = inner;
            _encoding = encoding;
            _messages = messages;
            _json = json;
        }

        public override void Close()
        {
            if (!_closed)
            {
                _closed = true;
                var text = Nugget.Replace(_encoding.GetString(ToArray()), Translate);
                var bytes = _encoding.GetBytes(text);
                if (bytes.Length > 0)
                {
                    // Mono's response stream refuses an empty write.
                    _inner.Write(bytes, 0, bytes.Length);
                }
                _inner.Flush();
            }
            base.Close();
        }

        private string Translate(Match m)
        {
            // The whole nugget text is the lookup key: the ||| format items and /// comments of
            // i18N's nugget syntax are not split off here.
            var text = m.Groups[1].Value;
            if (!_json)
            {
                return _messages.TryGetValue(text, out var html) ? html : text;
            }
            string key;
            try
            {
                key = JsonConvert.DeserializeObject<string>("\"" + text + "\"");
            }
            catch (JsonException)
            {
                key = text;
            }
            if (!_messages.TryGetValue(key, out var value))
            {
                return text;
            }
            value = JsonConvert.ToString(value);
            return value.Substring(1, value.Length - 2);
        }
    }
}
