/*
 * Re-exposes SessionPerks members under the SaaS namespace, each constant equal to the member of
 * the same name. Because the fields are const, their values are copied into calling assemblies at
 * compile time, so those assemblies must be rebuilt if SessionPerks values change.
 */
using DataLayer;

namespace SaaS
{
    public static class Perks
    {
        public const SessionPerks None = SessionPerks.None;
        public const SessionPerks Administrator = SessionPerks.Administrator;
        public const SessionPerks SuperAdmin = SessionPerks.SuperAdmin;
        public const SessionPerks ChangeLogBrowsing = SessionPerks.ChangeLogBrowsing;
        public const SessionPerks ExtendedSchemaAccess = SessionPerks.ExtendedSchemaAccess;
        public const SessionPerks InitialSetup = SessionPerks.InitialSetup;
        public const SessionPerks SkipTypeCheck = SessionPerks.SkipTypeCheck;
        public const SessionPerks AdminTool = SessionPerks.AdminTool;
        public const SessionPerks SecAdmin = SessionPerks.SecAdmin;
        public const SessionPerks FrsAdmin = SessionPerks.FrsAdmin;
        public const SessionPerks BradalinAdministrator = SessionPerks.BradalinAdministrator;
    }
}
