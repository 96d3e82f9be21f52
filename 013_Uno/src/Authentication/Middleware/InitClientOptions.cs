/*
 * Client options: a secret computed per OWIN context, an error-recovery switch, and a top-level
 * auth name that defaults to Cookies.
 */
using System;
using Microsoft.Owin;

namespace Uno.Authentication.Middleware
{
    public class InitClientOptions
    {
        public Func<IOwinContext, string> ClientSecret { get; set; }

        public bool AttemptErrorRecover { get; set; }

        public string TopLevelAuth { get; set; } = "Cookies";
    }
}
