/*
 * Data carrier for a tenant's self-registration options: enabled comes from the config service,
 * and the other fields come from the TenantSelfRegistrationConfig row.
 */
namespace SaaS.WebUI.Services;

public class SelfRegistrationSettings
{
    public bool enabled;
    public string DefaultTeam;
    public string DefaultTeam_Valid;
    public string DefaultStatus;
    public string DefaultStatus_Valid;
    public string AssignRoles;

    public string AdminSendEmailQAName;
    public string AdminSendEmailQAId;
    public string UserSendEmailQAName;
    public string UserSendEmailQAId;
}
