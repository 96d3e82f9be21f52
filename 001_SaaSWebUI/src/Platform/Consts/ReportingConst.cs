/*
 * Declares two string keys for reporting state entries.
 */
namespace Platform.Consts
{
    public class ReportingConst 
    {
        public const string STATES_KEY_CURRENT_INSTANCE = "CurrentInstance";
        public const string STATES_KEY_SAAS_FILE_VERSION = "SaasFileVersion";

    }
}
