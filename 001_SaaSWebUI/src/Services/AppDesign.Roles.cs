/*
 * Overload that passes only ObjectId and bGetDetails on, so outerEditUserRoles has no effect.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
    public partial class AppDesign
    {
        public IEnumerable<string[]> GetBusinessObjectRoles(string ObjectId, bool bGetDetails = false, bool outerEditUserRoles = false)
        {
            return GetBusinessObjectRoles(ObjectId, bGetDetails);
        }
    }
}
