/*
 * Groups shared constants: an error key string for the GitHub configuration update action, and
 * numeric codes named for a constraint violation (547) and an internal server error (500).
 */
namespace SaaS.Shared.Constants
{
    public static class Constants
    {
        public static class ErrorConstants
        {
            public const string ExternalIntegrationsController_UpdateGitHubConfigurations = "ExternalIntegrationsController_UpdateGitHubConfigurations";
        }

        public static class ISMErrorConstants
        {
            public const int ConstraintViolation = 547;
            public const int InternalSeverError = 500;
        }
    }
}
