using System;
using System.Security.Claims;
using Microsoft.Owin;

namespace SaaS.WebUI
{
    public static partial class OwinStartup
    {
        private static void OnIdentityCreated(IOwinContext context, ClaimsIdentity identity)
        {
            throw new NotImplementedException();
        }
    }
}
