using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Security.AccessRights
{
    /// <summary>
    /// Registry key is "Fusion.Security.System", the module AccessPolicy reads for the system rights
    /// (CanRunAdminTool, GetCurrentUserSystemRights); new roles get RunAdmin through
    /// AppDesignRoleController.GetNewAccessPolicy.
    /// </summary>
    [ModuleSecurityDefinition("0E8FDDCDCC2E436C9A348383963CD2B0", "Fusion.Security.System", "Security for the system.", "System")]
    public class FusionSecuritySystem : ModuleSecurityDefinition
    {
        /// <summary>
        /// Running the administration tool is off until granted.
        /// </summary>
        [ModuleRightDefinition(
            "0D0FEE10DD0546ADBC353BD3AA882C80",
            "RunAdmin",
            "Allows or restricts the right to run the administration tool.",
            "Run Admin")]
        [BooleanRightSetting(false)]
        public BooleanRightSetting RunAdmin;
    }
}
