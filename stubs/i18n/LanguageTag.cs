// Stand-in for the i18N package (not served here): only what this project calls.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using i18n.Helpers;

namespace i18n
{
    public class LanguageTag
    {
        private static readonly ConcurrentDictionary<string, LanguageTag> Cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// i18N's own LanguageTag also parses variant and private-use subtags; this pattern takes
        /// only language, script and region, so such tags stay invalid here.
        /// </summary>
        private static readonly Regex Pattern = new(@"^([a-z]{2,3})(?:-([a-z]{4}))?(?:-([a-z]{2}|[0-9]{3}))?$", RegexOptions.IgnoreCase);
        private readonly string _text;

        private LanguageTag(string langtag)
        {
            var m = Pattern.Match(langtag);
            _text = langtag;
            if (!m.Success)
            {
                return;
            }
            Language = m.Groups[1].Value.ToLowerInvariant();
            _text = Language
                + (m.Groups[2].Success ? "-" + char.ToUpperInvariant(m.Groups[2].Value[0]) + m.Groups[2].Value.Substring(1).ToLowerInvariant() : "")
                + (m.Groups[3].Success ? "-" + m.Groups[3].Value.ToUpperInvariant() : "");
        }

        internal string Language { get; }

        public static LanguageTag GetCachedInstance(string langtag)
        {
            return Cache.GetOrAdd(langtag ?? "", t => new LanguageTag(t));
        }

        public bool IsValid()
        {
            return Language != null;
        }

        public string NativeNameTitleCase
        {
            get
            {
                if (!IsValid())
                {
                    return _text;
                }
                try
                {
                    var culture = CultureInfo.GetCultureInfo(_text);
                    return culture.TextInfo.ToTitleCase(culture.NativeName);
                }
                catch (CultureNotFoundException)
                {
                    return _text;
                }
            }
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public static class LanguageHelpers
    {
        internal static string LocaleDirectory => HostingEnvironment.MapPath("~/locale") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locale");

        public static ConcurrentDictionary<string, LanguageTag> GetAppLanguages()
        {
            var languages = new ConcurrentDictionary<string, LanguageTag>(StringComparer.OrdinalIgnoreCase);
            var defaultTag = LanguageTag.GetCachedInstance(LocalizedApplication.Current.DefaultLanguage);
            languages[defaultTag.ToString()] = defaultTag;
            if (Directory.Exists(LocaleDirectory))
            {
                foreach (var dir in Directory.GetDirectories(LocaleDirectory))
                {
                    var tag = LanguageTag.GetCachedInstance(Path.GetFileName(dir));
                    if (tag.IsValid())
                    {
                        languages[tag.ToString()] = tag;
                    }
                }
            }
            return languages;
        }
    }

    public interface IUrlLocalizer
    {
        string SetLangTagInUrlPath(HttpContextBase context, string url, UriKind uriKind, string langtag);
    }

    internal class UrlLocalizer : IUrlLocalizer
    {
        private static readonly Regex UrlParts = new(@"^(?<auth>(?:[a-z][a-z0-9+.\-]*:)?//[^/?#]*)?(?<path>[^?#]*)(?<rest>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public string SetLangTagInUrlPath(HttpContextBase context, string url, UriKind uriKind, string langtag)
        {
            if (!langtag.IsSet() || url == null)
            {
                return url;
            }
            var m = UrlParts.Match(url);
            var path = "/" + m.Groups["path"].Value.TrimStart('/');
            var slash = path.IndexOf('/', 1);
            var first = slash < 0 ? path.Substring(1) : path.Substring(1, slash - 1);
            if (first.Length > 0 && LanguageHelpers.GetAppLanguages().ContainsKey(first))
            {
                path = slash < 0 ? "/" : path.Substring(slash);
            }
            return m.Groups["auth"].Value + "/" + langtag + path + m.Groups["rest"].Value;
        }
    }

    public class LocalizedApplication
    {
        public static LocalizedApplication Current { get; } = new LocalizedApplication();

        public string DefaultLanguage
        {
            get
            {
                var setting = ConfigurationManager.AppSettings["i18n.DefaultLanguage"];
                return setting.IsSet() ? setting : "en-US";
            }
        }

        public IUrlLocalizer UrlLocalizerForApp { get; } = new UrlLocalizer();
    }

    public static class HttpContextExtensions
    {
        internal const string LanguageItemKey = "i18n.langtag";

        public static void SetPrincipalAppLanguageForRequest(this HttpContextBase context, LanguageTag langtag, bool updateThreadCulture = true)
        {
            context.Items[LanguageItemKey] = langtag;
            if (!updateThreadCulture || langtag == null || !langtag.IsValid())
            {
                return;
            }
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(langtag.ToString());
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(langtag.ToString());
            }
            catch (CultureNotFoundException)
            {
                // A well-formed tag that the runtime does not know keeps the current culture.
            }
        }
    }
}

namespace i18n.Helpers
{
    public static class Extensions
    {
        public static bool IsSet(this string str)
        {
            return !string.IsNullOrEmpty(str);
        }
    }
}
