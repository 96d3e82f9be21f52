using System;
using DataLayer;
using SaaS.WebUI.Services;

namespace HEAT.ServiceHelpers.ConfigurationManagement
{
    public static class CMHelper
    {
        public static GenericResult GetVariance(string fromId, string objectId, string objectRef, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }
    }
}
