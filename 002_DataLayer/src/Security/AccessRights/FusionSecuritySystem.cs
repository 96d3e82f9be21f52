using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Security.AccessRights
{
    /// <summary>
    /// Registry key is "Fusion.Security.System", the system module of AccessPolicy: RunAdmin lets a role run the
    /// administration tool (CanRunAdminTool); it stays denied until a role's policy grants it.
    /// </summary>
    [ModuleSecurityDefinition("5D1C0E7A3B9F4C2E8A6D4F1B2C3E5A7D", "Fusion.Security.System", "Security for the system.", "System")]
    public class FusionSecuritySystem : ModuleSecurityDefinition
    {
        [ModuleRightDefinition(
            "9B2E4C6A8D0F4E1A3C5B7D9F1E3A5C7B",
            "RunAdmin",
            "Allows or restricts the right to run the administration tool.",
            "Run Administration Tool")]
        [BooleanRightSetting(false)]
        public BooleanRightSetting RunAdmin;
    }
}
