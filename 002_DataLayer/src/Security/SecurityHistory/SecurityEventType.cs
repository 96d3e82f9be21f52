/*
 * Kinds of security events. The lowercase login equals Login (0) and ChangePassword equals
 * PasswordChange, so each pair compares equal.
 */
namespace DataLayer.Security.SecurityHistory
{
	public enum SecurityEventType
	{
		Login,
		login = Login,
		Authorize,
		UserSession,
		UserLogoutFirstStep,
		SetRoleForUserSession,
		PasswordError,
		PasswordChange,
		ChangePassword = PasswordChange,
		UserAccountLocked,
		UserAccountUnlocked,
		SecurityAdministration,
		ServiceManagerConfigurationChanged,
		ConcurrentSessionConfigurationChangedEvent
	}
}
