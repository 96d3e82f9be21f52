/*
 * Options holding a factory that picks, from each OWIN request, the X509 certificate used to
 * verify signatures.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Owin;

namespace Uno.Authentication.Middleware
{
    public class InitBearerSessionOptions
    {
        public Func<IOwinRequest, X509Certificate2> SignatureVerificationCertificateFactory { get; set; }
    }
}
