/*
 * Defines the tenant authentication result, split into Success and Failure maps, and the part of
 * UniversalWorkListController that looks up a tenant by URL through the configuration service.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Helpers;
using DataLayer.Modularization;
using JsonReadWrite;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using SaaS.WebUI.Services;
using SaaS.Shared.IO;
using DataLayer.Utils;

namespace SaaS.WebUI.Dashboard
{
    public class UwlAuthenticationResult
    {
        public Dictionary<string,SessionKey> Success { get; set; }
        public Dictionary<string,string> Failure { get; set; }

        /// <summary>
        /// Both maps start empty so callers can add entries without null checks.
        /// </summary>
        public UwlAuthenticationResult()
        {
            Success = new Dictionary<string, SessionKey>();
            Failure = new Dictionary<string, string>();
        }
    }

    [Serializable]
    public static partial class UniversalWorkListController
    {
        public static TenantSetting GetActiveTenantByUrl(string url)
        {
            // Resolves IConfigServiceAPI from ServiceFactory on every call and passes the URL
            // through unchanged.
            return ServiceFactory.GetService<IConfigServiceAPI>().GetTenant(url);
        }
  
        private static readonly LogAccess _logger = new LogAccess();
    }
}
