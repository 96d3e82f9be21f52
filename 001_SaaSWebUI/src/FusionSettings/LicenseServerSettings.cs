/*
 * Declares a settings class that has no members or behavior.
 */
namespace SaaS.WebUI.FusionSettings
{
    public class LicenseServerSettings
    {
    }
}
