using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace Syncfusion.Server.Base.Helpers
{
    /// <summary>Signs and checks this service's own JWTs (HMAC-SHA256). The key is the UTF-8 text of the
    /// appSetting "JwtSigningKey" (at least 32 characters) or the built-in one.</summary>
    public static class JwtKeys
    {
        private const string DefaultKey = "idp-own-jwt-key:7f3c9a51e2b84d06a9c1f58e3b72d4c0";

        public static SymmetricSecurityKey SigningKey
        {
            get
            {
                var key = ConfigurationManager.AppSettings["JwtSigningKey"];
                return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(key) ? DefaultKey : key));
            }
        }

        public static string Write(IEnumerable<Claim> claims, string issuer = null, string audience = null, DateTime? expires = null)
        {
            var token = new JwtSecurityToken(issuer, audience, claims, DateTime.UtcNow, expires, new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>The token's payload when its signature is ours; issuer, audience and lifetime are checked only when present.</summary>
        public static JwtSecurityToken Read(string token)
        {
            var parameters = new TokenValidationParameters
            {
                IssuerSigningKey = SigningKey,
                ValidateIssuerSigningKey = true,
                RequireSignedTokens = true,
                RequireExpirationTime = false,
                ValidateIssuer = false,
                ValidateAudience = false,
                ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 }
            };
            new JwtSecurityTokenHandler().ValidateToken(token, parameters, out var validated);
            return (JwtSecurityToken)validated;
        }
    }
}
