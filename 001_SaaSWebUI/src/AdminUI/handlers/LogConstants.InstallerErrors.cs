/*
 * Log code for a failed installer package download; its value equals its name.
 */
namespace SaaS.WebUI.AdminUI.handlers
{
    public partial class LogConstants
    {
        public const string SE_SOLARIS_INSTALLER_PACKAGE_DOWNLOAD_FAILURE = "SE_SOLARIS_INSTALLER_PACKAGE_DOWNLOAD_FAILURE";
    }
}
