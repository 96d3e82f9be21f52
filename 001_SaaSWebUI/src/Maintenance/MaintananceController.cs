/*
 * Static maintenance helpers; RestartApplication unloads the application domain and
 * GetApplicationsList copies application names into simple pairs.
 */
using System.Collections.Generic;
using SaaS.WebUI.Management;
using System.Web;
using SaaS.WebUI.AdminUI.Controllers;
using ServiceManager.Shared;
using CacheServices;
using SaaS.WebUI.Context;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.Maintenance
{
    public class MaintananceController
    {
        /// <summary>
        /// Name and display name pair returned for each application.
        /// </summary>
        public class AppConfigData
        {
            public string Name
            {
                get;
                set;
            }
            public string DisplayName
            {
                get;
                set;
            }
        }

        public static void ClearTemplatesCache()
        {
        }

        public static void ClearCryptoCache()
        {

        }


        public static void RestartApplication()
        {
            // Unloads the current ASP.NET application domain; the runtime starts a fresh one on
            // the next request, so in-memory state such as caches is lost.
            System.Web.HttpRuntime.UnloadAppDomain();
        }

        public static void LockApplication()
        {

        }

        public static void UnlockApplication()
        {

        }
        public static List<AppConfigData> GetApplicationsList()
        {
            var res = new List<AppConfigData>();
            // Copies only Name and DisplayName, in the order GetAllApplicationNames yields them;
            // no applications gives an empty list.
            foreach (var item in ManagementInstance.GetAllApplicationNames())
            {
                res.Add(new AppConfigData()
                                 {
                                     Name = item.Name,
                                     DisplayName = item.DisplayName
                                 });
            }
            return res;
        }
    }
}
