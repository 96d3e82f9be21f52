using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Security.AccessRights
{
    /// <summary>
    /// Registry key is "Fusion.Security.System" (AccessPolicy.GetModuleRights(SystemModule.System)): the right to run the
    /// administration tools (AccessPolicy.CanRunAdminTool), off unless the role's policy grants it.
    /// </summary>
    [ModuleSecurityDefinition("5E0C1B7A3D2F4E8B9A6C0D1E2F3A4B5C", "Fusion.Security.System", "Security for the system.", "System")]
    public class FusionSecuritySystem : ModuleSecurityDefinition
    {
        [ModuleRightDefinition(
            "7B1D2C3E4F5A4B6C8D9E0F1A2B3C4D5E",
            "RunAdmin",
            "Allows or restricts the right to run the administration tools.",
            "Run administration tools")]
        [BooleanRightSetting(false)]
        public BooleanRightSetting RunAdmin;
    }
}
