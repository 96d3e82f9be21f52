/*
 * Exception type whose constructors all forward to ExceptionBase, with an ExceptionMessage and an
 * optional inner exception.
 */
using SaaS.Exceptions;
using SaaS.Shared;
using System;
using System.Runtime.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    [Serializable]
    public class SsoAuthenticationResultException : ExceptionBase
    {
        public SsoAuthenticationResultException() { }
        public SsoAuthenticationResultException(ExceptionMessage message) : base(message) { }
        public SsoAuthenticationResultException(ExceptionMessage message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Deserialization constructor that the [Serializable] pattern needs; it restores state
        /// through the base class.
        /// </summary>
        protected SsoAuthenticationResultException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
