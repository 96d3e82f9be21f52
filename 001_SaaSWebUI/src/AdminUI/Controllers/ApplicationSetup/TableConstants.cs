/*
 * Holds read-only name constants, the team table and its Team column plus a business object's
 * RecId column, reached through two static instances that are created once.
 */
namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    public static class TableConstants
    {
        public static readonly TeamTable Team = new TeamTable();

        public static readonly BusinessObjectTable BusinessObject = new BusinessObjectTable();

        public sealed class TeamTable
        {
            public string TableName => "StandardUserTeam";

            public string Team => "Team";
        }

        public sealed class BusinessObjectTable
        {
            public string RecId => "RecId";
        }
    }
}
