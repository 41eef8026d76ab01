using System;
using System.Collections.Generic;
using System.Security.Claims;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base.Helpers
{
    public class UserTokenHelper
    {
        /// <summary>A signed token naming the user, issued by this service's base URL; audience is the audience when given.</summary>
        public string GetUserJwtToken(string audience, User user)
        {
            var claims = new List<Claim>
            {
                new Claim("sub", user.UserId.ToString()),
                new Claim("email", user.Email ?? string.Empty),
                new Claim("name", user.DisplayName ?? string.Empty),
                new Claim("given_name", user.FirstName ?? string.Empty),
                new Claim("family_name", user.LastName ?? string.Empty)
            };
            return JwtKeys.Write(claims, GlobalAppSettings.SystemSettings.BaseUrl, string.IsNullOrEmpty(audience) ? null : audience, DateTime.UtcNow.AddDays(1));
        }
    }
}
