/*
 * Session-validation exception that carries an AuthenticationStatus reason, Unknown by default.
 * The status-only and status-with-inner-exception constructors get their message from
 * Authentication.AuthenticationStatusToExceptionMessage. Each constructor that takes a status
 * marks the exception localized and UI-ready. The reason is saved in and restored from
 * serialization data under the key "ExceptionReason".
 */
using System;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Security
{
    [Serializable]
    public class ValidateSessionException : ExceptionBase, ISerializable
    {
        public AuthenticationStatus ExceptionReason = AuthenticationStatus.Unknown;

        /// <summary>
        /// Leaves the reason Unknown and does not set the localized or UI-ready flags.
        /// </summary>
        public ValidateSessionException()
            : base()
        {
            
        }

        public ValidateSessionException(AuthenticationStatus authStatus, ExceptionMessage message)
            :base(message)
        {
            ExceptionReason = authStatus;
            this.IsLocalized = true;
            this.IsUIReady = true;

        }

        public ValidateSessionException(AuthenticationStatus authStatus, System.Exception innerException)
            :base(Authentication.AuthenticationStatusToExceptionMessage(authStatus), innerException)
        {
            ExceptionReason = authStatus;
            this.IsLocalized = true;
            this.IsUIReady = true;
        }

        public ValidateSessionException(AuthenticationStatus authStatus)
            :base(Authentication.AuthenticationStatusToExceptionMessage(authStatus))
        {
            ExceptionReason = authStatus;
            this.IsLocalized = true;
            this.IsUIReady = true;
        }

        protected ValidateSessionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
            // GetObjectData stores the enum under this key, and GetInt32 converts it back to its
            // integer value for the cast.
            this.ExceptionReason = (AuthenticationStatus)info.GetInt32("ExceptionReason");
        }

        /// <summary>
        /// Explicit interface implementation. It also calls the base so the base exception's data
        /// goes into the same SerializationInfo.
        /// </summary>
        void ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
          info.AddValue("ExceptionReason", this.ExceptionReason);
          base.GetObjectData(info, context);
        }
    }
}
