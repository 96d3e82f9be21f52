/*
 * Outcomes of HTTP authentication and session checks. Ok, OK, Success and Valid all share 0, so
 * Unknown takes 1, Failed takes 2, and each later member counts up by one.
 */
namespace SaaS.WebUI.Extensions
{
    public enum HttpAuthStatus
    {
        Ok = 0,
        /// <summary>
        /// The aliases share value 0, so ToString on that value may print any of the four names,
        /// and comparisons can't tell them apart.
        /// </summary>
        OK = Ok,
        Success = Ok,
        Valid = Ok,
        Unknown,
        Failed,
        Error,
        NullAuthHeader,
        InvalidAuthHeader,
        UnknownScheme,
        InvalidUserName_MultipleSeparators,
        InvalidUserName_MultionalOptionsNotEncoded,
        InvalidRole,
        NoRolesAvailable,
        LicenseExpired,
        MaintenanceModeActive,
        RequestedLoginIsNotAllowed,
        ExportOrTransferInProgress,
        AccountLocked,
        AccountClosed,
        MaximumFailedAttempts,
        PasswordExpired,
        UpgradeClient,
        DowngradeClient
    }
}
