/*
 * Wraps a policy failure with an error code and the tenant id, which is read from the session's
 * ApplicationID() and is null without a session. For example, code E7 with inner message "denied"
 * gives "Enhanced access policy error E7: denied".
 */
using System;
using DataLayer;

namespace ServiceManager.Platform.Shared.EnhanceAccessPolicy
{
    [Serializable]
    public class EnchancePolicyException : Exception
    {
        public EnchancePolicyException(Exception innerException, string errorCode, ISessionContext sessionContext)
            : base(string.Format("Enhanced access policy error {0}: {1}", errorCode, innerException == null ? null : innerException.Message), innerException)
        {
            ErrorCode = errorCode;
            TenantId = sessionContext == null ? null : sessionContext.ApplicationID();
        }

        public string ErrorCode { get; }

        public string TenantId { get; }
    }
}
