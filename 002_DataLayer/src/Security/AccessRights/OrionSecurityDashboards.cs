/*
 * Declares the dashboard module's three access-right settings, Global, Role and User. Their field
 * names are the keys that stored rights are matched against.
 */
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Security.AccessRights
{
    [ModuleSecurityDefinition("B0EDBBFFCE42407EB0594765C5219CD1", "Orion.Security.Dashboards", "Security for dashboards.", "Dashboards")]
    public class OrionSecurityDashboards : ModuleSecurityDefinition
    {
        /// <summary>
        /// Global's default differs from Role and User because its AccessRightSetting passes false
        /// for the last two arguments. A fresh instance and GetRightDefault both start it from that
        /// narrower set.
        /// </summary>
        [ModuleRightDefinition(
             "B2262AC6EEDA4AB58035B3B7A932B926",
             "Global",
             "Allows or restricts the rights to view, add, edit, and delete Global dashboards.",
             "Global Dashboards", "View")]
        [AccessRightSetting(true, true, false, false)]
        public AccessRightSetting Global;

        [ModuleRightDefinition(
             "B8BCFDE61C4E48F0BB5EDAD93FB9F1DF",
             "Role",
             "Allows or restricts the rights to view, add, edit, and delete Role dashboards.",
             "Role Dashboards", "View")]
        [AccessRightSetting(true, true, true, true)]
        public AccessRightSetting Role;

        [ModuleRightDefinition(
             "2ADF0B894A794D26BF187290BAE7E5E5",
             "User",
             "Allows or restricts the rights to view, add, edit, and delete User dashboards.",
             "User Dashboards", "View")]
        [AccessRightSetting(true, true, true, true)]
        public AccessRightSetting User;

    }
}
