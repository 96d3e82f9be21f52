/*
 * Outcomes of a one-time password request, mostly in pairs of equal value. Numbering runs from
 * Success 0 to PasswordLinkGenerationFailed 8, and the aliases do not advance it.
 */
namespace DataLayer.Security
{
	public enum OneTimePasswordRequestStatus
	{
		Success = 0,
		Ok = Success,
		NoPassword,
		PasswordAuthenticationNotSet = NoPassword,
		MultipleUsers,
		AmbigiousLoginIDOrEmail = MultipleUsers,
		TenantInMaintenance,
		MaintenanceMode = TenantInMaintenance,
		TenantNotFound,
		TenantDoesntExists = TenantNotFound,
		UserWasNotFound,
		UserDoesntExists = UserWasNotFound,
		ForgotPasswordDisabled,
		LostPasswordDisabled = ForgotPasswordDisabled,
		UserInactive,
		UserNotActive = UserInactive,
		PasswordLinkGenerationFailed
	}
}
