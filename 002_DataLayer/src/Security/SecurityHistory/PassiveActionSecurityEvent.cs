/*
 * Authorized event that reports the passive account's id as its login id instead of the caller's.
 * Tenant, role and session id still come from the caller's connection or session context.
 */
namespace DataLayer.Security.SecurityHistory
{
    public class PassiveActionSecurityEvent: AuthorizedSecurityEvent
    {
        public string PassiveAccountId { get; set; }

        public PassiveActionSecurityEvent(string passiveAccountId, ISessionContext sessionContext, SecurityEventType eventType)
            : base(sessionContext, eventType)
        {
            PassiveAccountId = passiveAccountId;
        }

        public PassiveActionSecurityEvent(string passiveAccountId, IConnection connection, SecurityEventType eventType)
            : base(connection, eventType)
        {
            PassiveAccountId = passiveAccountId;
        }

        public override string GetLoginId()
        {
            return PassiveAccountId;
        }
    }
}
