/*
 * Builds the Bearer identity issued for a signed-in user. User fields and sign-in details become
 * claims under both the ClaimTypes URIs and short JWT-style names. Claims of the incoming identity
 * are then copied only for types not already set.
 */
using System.Linq;
using System.Security.Claims;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base
{
    public class ClaimsFactory
    {
        /// <summary>The identity the OAuth authorization server ("Bearer") signs in: the user's id, email, names,
        /// avatar and persistence, plus the other claims of the given identity.</summary>
        public ClaimsIdentity CreateIdentity(ClaimsIdentity identity, User user, UserClaimsDetail details)
        {
            var result = new ClaimsIdentity("Bearer");
            // Skips null or empty values, so a user without a last name gets no surname claims
            // rather than empty ones.
            void Add(string type, string value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    result.AddClaim(new Claim(type, value));
                }
            }

            Add(ClaimTypes.NameIdentifier, user.UserId.ToString());
            Add("sub", user.UserId.ToString());
            Add(ClaimTypes.Name, user.Email);
            Add(ClaimTypes.Email, user.Email);
            Add("email", user.Email);
            Add("name", user.DisplayName);
            Add(ClaimTypes.GivenName, user.FirstName);
            Add("given_name", user.FirstName);
            Add(ClaimTypes.Surname, user.LastName);
            Add("family_name", user.LastName);
            Add("picture", details.AvatarUrl);
            // Always added, as "True" or "False", because bool.ToString never yields empty.
            Add(ClaimTypes.IsPersistent, details.IsPersistent.ToString());
            // The filter runs per item against the growing result. If the incoming identity has
            // two claims of a new type, the first is copied and the second is skipped, and types
            // set above, such as "email", keep their user values.
            foreach (var claim in identity.Claims.Where(c => !result.HasClaim(r => r.Type == c.Type)))
            {
                // Copies keep the type, value, value type and issuer but are new Claim objects
                // that belong to the Bearer identity.
                result.AddClaim(new Claim(claim.Type, claim.Value, claim.ValueType, claim.Issuer));
            }

            return result;
        }
    }
}
