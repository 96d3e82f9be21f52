/*
 * Defines an exception raised around SAML logout handling; each of its four constructors only
 * forwards to ExceptionBase, and the protected one rebuilds an instance from serialized state.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    [Serializable]
    public class SamlLogoutHandlerException : ExceptionBase
    {
        public SamlLogoutHandlerException() { }

        public SamlLogoutHandlerException(ExceptionMessage message) : base(message) { }

        public SamlLogoutHandlerException(ExceptionMessage message, Exception inner) : base(message, inner) { }

        protected SamlLogoutHandlerException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
