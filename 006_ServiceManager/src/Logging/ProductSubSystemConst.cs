/*
 * Gives other names to two SubSystemID values; TA_INTEGRATION equals
 * SubSystemIDForTA.RestApiServer.
 */
namespace ServiceManager.Logging
{
    public static class ProductSubSystemConst
    {
        public const SubSystemID PATCH_INTEGRATION = SubSystemID.PatchIntegration;
        public const SubSystemID TA_INTEGRATION = SubSystemID.TRUSTED_AGENT;
    }
}
