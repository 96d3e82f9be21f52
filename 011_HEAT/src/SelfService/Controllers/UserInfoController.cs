/*
 * Finds an employee row in the Profile table and maps the first match into a UserInfo, matching
 * either on the session's login id or on a given record id. Every public method opens its own
 * Connection from the session context and goes through FindEmployee, so each call runs one query.
 * The wrappers only pick fields off that result and give null when no row matches.
 */
using System.Linq;
using DataLayer;
using HEAT.SelfService.Models;

namespace HEAT.SelfService.Controllers
{
    public static class UserInfoController
    {
        private const string EmployeeTable = "Profile";

        public static UserInfo RetrieveUserInfoEx(ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var loginId = context.LoginID();
                return FindEmployee(connection, r => r.tf["LoginID"] == loginId);
            }
        }

        public static string RetrieveUserId(ISessionContext context)
        {
            // The null-conditional gives null instead of throwing when no employee has the login
            // id.
            return RetrieveUserInfoEx(context)?.Id;
        }

        public static void RetrieveUserInfo(out string userId, out string orgUnit, ISessionContext context)
        {
            var info = RetrieveUserInfoEx(context);
            userId = info?.Id;
            orgUnit = info?.OrgUnit;
        }

        public static void RetrieveParticularUserInfo(string userId, out string orgUnit, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                // Only the org unit is read here; it is null when the id matches no row.
                orgUnit = FindEmployee(connection, r => r.tf["RecId"] == userId)?.OrgUnit;
            }
        }

        private static UserInfo FindEmployee(IConnection connection, System.Linq.Expressions.Expression<System.Func<Record, bool>> where)
        {
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "LoginID", "DisplayName", "FirstName", "LastName", "PrimaryEmail", "OrgUnitLink_RecID");
                query.AddTable(EmployeeTable);
                query.AddWhere(where);
                // FirstOrDefault takes the first row when several match and gives null when none
                // do.
                return query.Select(r => new UserInfo
                {
                    Id = r.tf["RecId"].FetchString(),
                    LoginId = r.tf["LoginID"].FetchString(),
                    DisplayName = r.tf["DisplayName"].FetchString(),
                    FirstName = r.tf["FirstName"].FetchString(),
                    LastName = r.tf["LastName"].FetchString(),
                    Email = r.tf["PrimaryEmail"].FetchString(),
                    OrgUnit = r.tf["OrgUnitLink_RecID"].FetchString()
                }).FirstOrDefault();
            }
        }
    }
}
