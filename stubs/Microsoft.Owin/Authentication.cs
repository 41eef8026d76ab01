// Stand-in for the Microsoft.Owin package (not served here): only what this project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; set; }

        AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }

        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; set; }

        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);

        IEnumerable<AuthenticationDescription> GetAuthenticationTypes();

        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);

        void SignIn(params ClaimsIdentity[] identities);

        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);

        void SignOut(params string[] authenticationTypes);

        void SignOut(AuthenticationProperties properties, params string[] authenticationTypes);
    }

    public class AuthenticationProperties
    {
        private const string IssuedKey = ".issued", ExpiresKey = ".expires", PersistentKey = ".persistent", RedirectKey = ".redirect";

        public AuthenticationProperties() : this(null)
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; }

        public bool IsPersistent
        {
            get => Dictionary.ContainsKey(PersistentKey);
            set => Set(PersistentKey, value ? string.Empty : null);
        }

        public string RedirectUri
        {
            get => Get(RedirectKey);
            set => Set(RedirectKey, value);
        }

        public DateTimeOffset? IssuedUtc
        {
            get => GetDate(IssuedKey);
            set => Set(IssuedKey, value?.ToString("o", CultureInfo.InvariantCulture));
        }

        public DateTimeOffset? ExpiresUtc
        {
            get => GetDate(ExpiresKey);
            set => Set(ExpiresKey, value?.ToString("o", CultureInfo.InvariantCulture));
        }

        private string Get(string key) => Dictionary.TryGetValue(key, out string value) ? value : null;

        private void Set(string key, string value)
        {
            if (value == null)
            {
                Dictionary.Remove(key);
            }
            else
            {
                Dictionary[key] = value;
            }
        }

        private DateTimeOffset? GetDate(string key)
        {
            return DateTimeOffset.TryParseExact(Get(key), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset value) ? value : (DateTimeOffset?)null;
        }
    }

    public class AuthenticateResult
    {
        public AuthenticateResult(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; }

        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationDescription
    {
        public string AuthenticationType { get; set; }

        public string Caption { get; set; }
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
            Properties = properties ?? new AuthenticationProperties();
        }

        public string[] AuthenticationTypes { get; }

        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(IEnumerable<ClaimsIdentity> identities, AuthenticationProperties properties)
        {
            Identities = identities.ToList();
            Properties = properties ?? new AuthenticationProperties();
        }

        public IList<ClaimsIdentity> Identities { get; }

        public ClaimsIdentity Identity => Identities.FirstOrDefault();

        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
            Properties = properties ?? new AuthenticationProperties();
        }

        public string[] AuthenticationTypes { get; }

        public AuthenticationProperties Properties { get; }
    }

    // What an authentication middleware registers in the request for AuthenticateAsync, GetAuthenticationTypes and the response hooks.
    internal interface IAuthenticationSource
    {
        AuthenticationDescription Description { get; }

        Task<AuthenticateResult> AuthenticateResultAsync();

        Task ApplyResponseAsync();
    }

    internal class AuthenticationManager : IAuthenticationManager
    {
        private const string SourcesKey = "security.Sources";
        private readonly IOwinContext _context;

        public AuthenticationManager(IOwinContext context)
        {
            _context = context;
        }

        public AuthenticationResponseChallenge AuthenticationResponseChallenge { get; set; }

        public AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }

        public AuthenticationResponseRevoke AuthenticationResponseRevoke { get; set; }

        internal static List<IAuthenticationSource> Sources(IOwinContext context)
        {
            var sources = context.Get<List<IAuthenticationSource>>(SourcesKey);
            if (sources == null)
            {
                context.Set(SourcesKey, sources = new List<IAuthenticationSource>());
            }
            return sources;
        }

        public async Task<AuthenticateResult> AuthenticateAsync(string authenticationType)
        {
            foreach (var source in Sources(_context).Where(s => s.Description.AuthenticationType == authenticationType).ToList())
            {
                AuthenticateResult result = await source.AuthenticateResultAsync().ConfigureAwait(false);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes() => Sources(_context).Select(s => s.Description).ToList();

        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _context.Response.StatusCode = 401;
            AuthenticationResponseChallenge = new AuthenticationResponseChallenge(authenticationTypes, properties);
        }

        public void SignIn(params ClaimsIdentity[] identities) => SignIn(new AuthenticationProperties(), identities);

        // A sign-in cancels a pending sign-out of the same type and replaces an earlier sign-in of that type.
        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            string[] types = identities.Select(i => i.AuthenticationType).ToArray();
            var revoke = AuthenticationResponseRevoke;
            if (revoke != null && revoke.AuthenticationTypes.Any(types.Contains))
            {
                string[] left = revoke.AuthenticationTypes.Where(t => !types.Contains(t)).ToArray();
                AuthenticationResponseRevoke = left.Length == 0 ? null : new AuthenticationResponseRevoke(left, revoke.Properties);
            }
            var grant = AuthenticationResponseGrant;
            if (grant == null)
            {
                AuthenticationResponseGrant = new AuthenticationResponseGrant(identities, properties);
                return;
            }
            Merge(grant.Properties, properties);
            AuthenticationResponseGrant = new AuthenticationResponseGrant(grant.Identities.Where(i => !types.Contains(i.AuthenticationType)).Concat(identities), grant.Properties);
        }

        public void SignOut(params string[] authenticationTypes) => SignOut(new AuthenticationProperties(), authenticationTypes);

        // A sign-out cancels a pending sign-in of the same type; sign-outs add up.
        public void SignOut(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            var grant = AuthenticationResponseGrant;
            if (grant != null && grant.Identities.Any(i => authenticationTypes.Contains(i.AuthenticationType)))
            {
                var kept = grant.Identities.Where(i => !authenticationTypes.Contains(i.AuthenticationType)).ToList();
                AuthenticationResponseGrant = kept.Count == 0 ? null : new AuthenticationResponseGrant(kept, grant.Properties);
            }
            var revoke = AuthenticationResponseRevoke;
            if (revoke == null)
            {
                AuthenticationResponseRevoke = new AuthenticationResponseRevoke(authenticationTypes, properties);
                return;
            }
            Merge(revoke.Properties, properties);
            AuthenticationResponseRevoke = new AuthenticationResponseRevoke(revoke.AuthenticationTypes.Union(authenticationTypes).ToArray(), revoke.Properties);
        }

        private static void Merge(AuthenticationProperties target, AuthenticationProperties source)
        {
            if (source != null && source.Dictionary != target.Dictionary)
            {
                foreach (var pair in source.Dictionary)
                {
                    target.Dictionary[pair.Key] = pair.Value;
                }
            }
        }
    }
}
