/*
 * Declares the rights for dashboard parts: three access-right settings, Global, Role and User, all
 * with the default arguments (true, true, true, true). The field names are the keys that stored
 * rights are matched against, so renaming a field stops its stored value from being applied.
 */
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Security.AccessRights
{
    [ModuleSecurityDefinition("12DC1047E59C42D5B0443424CE6BE8E5", "Orion.Security.DashboardParts", "Security for dashboard parts.", "Dashboard parts")]
    public class OrionSecurityDashboardParts : ModuleSecurityDefinition
    {
        /// <summary>
        /// Every public field needs a ModuleRightDefinition attribute, or constructing the class
        /// throws.
        /// </summary>
        [ModuleRightDefinition("3CAEE30B2B764340BC3F07D252170658", "Global", "Allows or restricts the rights to view, add, edit, and delete Global dashboard parts.", "Global Dashboard Parts", "View")]
        [AccessRightSetting(true, true, true, true)]
        public AccessRightSetting Global;

        [ModuleRightDefinition("A3378B3FD43D43DDB8E0E15D9B478BE1", "Role", "Allows or restricts the rights to view, add, edit, and delete Role dashboard parts.", "Role Dashboard Parts", "View")]
        [AccessRightSetting(true, true, true, true)]
        public AccessRightSetting Role;

        [ModuleRightDefinition("9FC649952B484839BF067068448204D7", "User", "Allows or restricts the rights to view, add, edit, and delete User dashboard parts.", "User Dashboard Parts", "View")]
        [AccessRightSetting(true, true, true, true)]
        public AccessRightSetting User;

    }
}
