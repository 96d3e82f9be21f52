/*
 * Builds the list of scopes the identity server offers: four identity scopes (openid, profile,
 * email, address) and the offline_access resource scope. Only openid is marked required, and its
 * single sub claim is flagged to be always included. Every other scope is emphasized on the
 * consent screen. A new list is built on each call, so changing one result does not affect later
 * calls.
 */
using System.Collections.Generic;
using IdentityServer3.Core.Models;

namespace SaaS.WebUI.IdentityServer
{
    public static class OIDCScopes
    {
        public static IEnumerable<Scope> Get()
        {
            return new List<Scope>
            {
                new Scope
                {
                    // Required stops the user deselecting this scope on consent, and the true flag
                    // puts sub in the identity token whenever openid is granted.
                    Name = "openid",
                    DisplayName = "Your user identifier",
                    Required = true,
                    Type = ScopeType.Identity,
                    Claims = new List<ScopeClaim> { new ScopeClaim("sub", true) }
                },
                new Scope
                {
                    Name = "profile",
                    DisplayName = "User profile",
                    Emphasize = true,
                    Type = ScopeType.Identity,
                    Claims = new List<ScopeClaim>
                    {
                        new ScopeClaim("name"),
                        new ScopeClaim("given_name"),
                        new ScopeClaim("middle_name"),
                        new ScopeClaim("family_name"),
                        new ScopeClaim("preferred_username")
                    }
                },
                new Scope
                {
                    Name = "email",
                    DisplayName = "Your email address",
                    Emphasize = true,
                    Type = ScopeType.Identity,
                    Claims = new List<ScopeClaim> { new ScopeClaim("email") }
                },
                new Scope
                {
                    Name = "address",
                    DisplayName = "Your postal address",
                    Emphasize = true,
                    Type = ScopeType.Identity,
                    Claims = new List<ScopeClaim> { new ScopeClaim("address") }
                },
                new Scope
                {
                    Name = "offline_access",
                    DisplayName = "Offline access",
                    Type = ScopeType.Resource,
                    Emphasize = true
                }
            };
        }
    }
}
