using SaaS.Exceptions;
using SaaS.Shared;
using System;

namespace DataLayer.Security
    {
    /// <summary>
    /// AccountLockingConfigurationException.
    /// </summary>
    [Serializable]
    public sealed class AccountLockingConfigurationException : ExceptionBase
    {
        /// <summary>
        /// Default .ctor.
        /// </summary>
        public AccountLockingConfigurationException()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="message">ExceptionMessage.</param>
        public AccountLockingConfigurationException(ExceptionMessage message) : base(message)
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="message">ExceptionMessage.</param>
        /// <param name="innerException">InnerException.</param>
        public AccountLockingConfigurationException(ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
