// Stand-in for the Microsoft.Owin.Security package (not served here): only what this project calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Owin;

namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode
    {
        Active,
        Passive
    }

    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            Description = new AuthenticationDescription { AuthenticationType = authenticationType };
            AuthenticationMode = AuthenticationMode.Active;
        }

        public string AuthenticationType
        {
            get => Description.AuthenticationType;
            set => Description.AuthenticationType = value;
        }

        public string Caption
        {
            get => Description.Caption;
            set => Description.Caption = value;
        }

        public AuthenticationMode AuthenticationMode { get; set; }

        public AuthenticationDescription Description { get; set; }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }

        public AuthenticationProperties Properties { get; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);

        TData Unprotect(string protectedText);
    }

    // Serializes to gzipped JSON, then encrypts and signs (see DataProtection); the result is base64url text.
    public class SecureDataFormat<TData> : ISecureDataFormat<TData>
    {
        private readonly string _purpose;
        private readonly Func<TData, object> _toData;
        private readonly Func<string, TData> _fromJson;

        public SecureDataFormat(string purpose, Func<TData, object> toData, Func<string, TData> fromJson)
        {
            _purpose = purpose;
            _toData = toData;
            _fromJson = fromJson;
        }

        public string Protect(TData data)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_toData(data)));
            using (var buffer = new MemoryStream())
            {
                using (var zip = new GZipStream(buffer, CompressionMode.Compress))
                {
                    zip.Write(json, 0, json.Length);
                }
                // Katana's data formats write their own binary layout and protect it through the
                // app's data protection provider. Text made here and text made by Katana therefore
                // cannot be read by each other.
                return Convert.ToBase64String(DataProtection.Protect(buffer.ToArray(), _purpose)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        // Null when the text was not made by Protect with the same purpose and key.
        public TData Unprotect(string protectedText)
        {
            try
            {
                string base64 = protectedText.Replace('-', '+').Replace('_', '/');
                byte[] data = DataProtection.Unprotect(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')), _purpose);
                if (data == null)
                {
                    return default(TData);
                }
                using (var reader = new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.UTF8))
                {
                    return _fromJson(reader.ReadToEnd());
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidDataException || ex is JsonException || ex is CryptographicException)
            {
                return default(TData);
            }
        }
    }

    public class TicketDataFormat : SecureDataFormat<AuthenticationTicket>
    {
        public TicketDataFormat(string purpose) : base(purpose, ToData, FromJson)
        {
        }

        private static object ToData(AuthenticationTicket ticket)
        {
            ClaimsIdentity identity = ticket.Identity;
            return new TicketData
            {
                Type = identity.AuthenticationType,
                NameType = identity.NameClaimType,
                RoleType = identity.RoleClaimType,
                Claims = identity.Claims.Select(c => new[] { c.Type, c.Value, c.ValueType, c.Issuer }).ToList(),
                Properties = new Dictionary<string, string>(ticket.Properties.Dictionary)
            };
        }

        private static AuthenticationTicket FromJson(string json)
        {
            var data = JsonConvert.DeserializeObject<TicketData>(json);
            var identity = new ClaimsIdentity(data.Claims.Select(c => new Claim(c[0], c[1], c[2], c[3])), data.Type, data.NameType, data.RoleType);
            return new AuthenticationTicket(identity, new AuthenticationProperties(data.Properties));
        }

        private class TicketData
        {
            public string Type { get; set; }

            public string NameType { get; set; }

            public string RoleType { get; set; }

            public List<string[]> Claims { get; set; }

            public Dictionary<string, string> Properties { get; set; }
        }
    }

    public class PropertiesDataFormat : SecureDataFormat<AuthenticationProperties>
    {
        public PropertiesDataFormat(string purpose)
            : base(purpose, p => p.Dictionary, json => new AuthenticationProperties(JsonConvert.DeserializeObject<Dictionary<string, string>>(json)))
        {
        }
    }

    // AES-256-CBC then HMAC-SHA256, with keys derived per purpose from one master key: the appSetting
    // "owin:DataProtectionKey" when set (survives restarts), otherwise random for this process.
    internal static class DataProtection
    {
        private const int IvSize = 16, MacSize = 32;
        /// <summary>
        /// Katana takes its protector from the host, which is the machine key under System.Web,
        /// rather than from an appSetting or a per-process random key. With no appSetting here,
        /// each restart makes earlier cookies and state unreadable, so Unprotect returns null for
        /// them.
        /// </summary>
        private static readonly byte[] MasterKey = CreateMasterKey();

        private static byte[] CreateMasterKey()
        {
            string configured = ConfigurationManager.AppSettings["owin:DataProtectionKey"];
            if (!string.IsNullOrEmpty(configured))
            {
                using (var sha = SHA256.Create())
                {
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(configured));
                }
            }
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            return key;
        }

        private static byte[] SubKey(string use, string purpose)
        {
            using (var hmac = new HMACSHA256(MasterKey))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(use + ":" + purpose));
            }
        }

        private static byte[] Mac(byte[] data, int count, string purpose)
        {
            using (var hmac = new HMACSHA256(SubKey("mac", purpose)))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }

        public static byte[] Protect(byte[] data, string purpose)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = SubKey("enc", purpose);
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    byte[] body = aes.IV.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray();
                    return body.Concat(Mac(body, body.Length, purpose)).ToArray();
                }
            }
        }

        public static byte[] Unprotect(byte[] data, string purpose)
        {
            int bodyLength = data.Length - MacSize;
            if (bodyLength < IvSize + 16)
            {
                return null;
            }
            byte[] mac = Mac(data, bodyLength, purpose);
            int difference = 0;
            for (int i = 0; i < MacSize; i++)
            {
                difference |= mac[i] ^ data[bodyLength + i];
            }
            if (difference != 0)
            {
                return null;
            }
            using (var aes = Aes.Create())
            {
                aes.Key = SubKey("enc", purpose);
                aes.IV = data.Take(IvSize).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, IvSize, bodyLength - IvSize);
                }
            }
        }
    }
}

namespace Owin
{
    public static class AppBuilderSecurityExtensions
    {
        private const string DefaultSignInAsKey = "Microsoft.Owin.Security.Constants.DefaultSignInAsAuthenticationType";

        // The type external providers sign their identities in as (Startup sets "ExternalCookie").
        public static string GetDefaultSignInAsAuthenticationType(this IAppBuilder app)
        {
            // This returns null when the property is missing or is not a string, whereas Katana's
            // extension throws InvalidOperationException. Here the OpenID Connect middleware then
            // keeps a null SignInAsAuthenticationType.
            return app.Properties.TryGetValue(DefaultSignInAsKey, out object value) ? value as string : null;
        }
    }
}
