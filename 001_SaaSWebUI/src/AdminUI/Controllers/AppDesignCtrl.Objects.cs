/*
 * Overload of GetObjects that forwards every argument unchanged and adds a fixed final argument of
 * 4.
 */
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class AppDesignCtrl
    {
        internal static IEnumerable<string[]> GetObjects(ISessionContext context, Query query, string strKey, string strDisplay, bool bGetDetails, DetailsInfo details)
        {
            return GetObjects(context, query, strKey, strDisplay, bGetDetails, details, 4);
        }
    }
}
