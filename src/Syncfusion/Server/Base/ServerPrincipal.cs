/*
 * Carries a user's identity, id and email. IsInRole always returns false, so every role check
 * fails.
 */
using System;
using System.Security.Principal;

namespace Syncfusion.Server.Base
{
    public class ServerPrincipal : IPrincipal
    {
        public ServerPrincipal(IIdentity identity, Guid userId, string userEmail)
        {
            Identity = identity;
            UserId = userId;
            UserEmail = userEmail;
        }

        public IIdentity Identity { get; }

        public Guid UserId { get; }

        public string UserEmail { get; }

        public bool IsInRole(string role) => false;
    }
}
