/*
 * Gives readable names to five SubSystemID values. Being const, they are copied into calling
 * assemblies at build time, so changing one needs those assemblies rebuilt.
 */
namespace ServiceManager.Logging
{
    public static class SubSystemIds
    {
        public const SubSystemID ClientPortalRestapi = SubSystemID.RESTAPI;
        public const SubSystemID TrustedAgent = SubSystemID.TRUSTED_AGENT;
        public const SubSystemID WebAdmWorkbench = SubSystemID.ADMIN_WEBINTERFACE;
        public const SubSystemID WebMainWorkbench = SubSystemID.WEBUI;
        public const SubSystemID WebServices = SubSystemID.WEB_SERVICES;
    }
}
