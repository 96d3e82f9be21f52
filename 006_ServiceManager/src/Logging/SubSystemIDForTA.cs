/*
 * Another alias of SubSystemID.TRUSTED_AGENT, equal to SubSystemIds.TrustedAgent.
 */
namespace ServiceManager.Logging
{
    public static class SubSystemIDForTA
    {
        public const SubSystemID RestApiServer = SubSystemID.TRUSTED_AGENT;
    }
}
