using System;
using System.Collections.Generic;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.Dashboard.src
{
    public partial class SelfServiceDashboardController
    {
        public static List<SelfServiceDashboard> getSelfServiceDashboardList(global::DataLayer.ISessionContext context, string version)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            throw new NotImplementedException();
        }

        public static SelfServiceDashboard getSelfServiceDashboardConfigRecId(global::DataLayer.ISessionContext context, string recId)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            throw new NotImplementedException();
        }

        public static string UpdateSelfServiceDashboard(SelfServiceDashboardRequestModel selfServiceDashboardModel, global::DataLayer.ISessionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            throw new NotImplementedException();
        }
    }
}
