/*
 * Gets the session user's ID and org unit by passing the call to UserInfoController, which sets
 * both out values.
 */
using DataLayer;
using HEAT.SelfService.Controllers;

namespace SaaS.WebUI.ServiceCatalog
{
    public partial class ServiceCatalogService
    {
        public static void RetrieveUserInfo(IConnection conn, ISessionContext context, out string strUserIdRet, out string strOrgUnit)
        {
            UserInfoController.RetrieveUserInfo(out strUserIdRet, out strOrgUnit, context);
        }
    }
}
