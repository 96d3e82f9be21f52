/*
 * Declares the tree-browser module's two access-right settings, Global and User, both defaulting
 * to (true, true, true, true). The registry finds the class because it derives directly from
 * ModuleSecurityDefinition.
 */
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Security.AccessRights
{
    [ModuleSecurityDefinition("3879BCB2E83D4135920929CDBEC503C9", "Orion.Security.TreeBrowser", "Security for the Object Tree Browser.", "Object Tree Browser")]
    public class OrionSecurityTreeBrowser : ModuleSecurityDefinition
    {
        /// <summary>
        /// Field names double as stored-data keys, so Global here is matched per module,
        /// independent of other classes' Global fields.
        /// </summary>
        [ModuleRightDefinition("03BBB0A88FC84DE08133056A171462B6",
            "Global",
            "Allows or restricts the rights to run, add, edit, and delete Global Object Tree Browsers.",
            "Global Object Tree Browsers", "Run")]
        [AccessRightSetting(true, true, true, true)]
        public AccessRightSetting Global;

        [ModuleRightDefinition("1F34782B4B71427DA73E8731FF93DD06",
            "User",
            "Allows or restricts the rights to run, add, edit, and delete User Object Tree Browsers.",
            "User Object Tree Browsers", "Run")]
        [AccessRightSetting(true, true, true, true)]
        public AccessRightSetting User;
    }
}
