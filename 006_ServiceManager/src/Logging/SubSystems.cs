/*
 * WEBAPI aliases SubSystemID.RESTAPI, the same value as SubSystemIds.ClientPortalRestapi.
 */
namespace ServiceManager.Logging
{
    public static class SubSystems
    {
        public const SubSystemID WEBAPI = SubSystemID.RESTAPI;
    }
}
