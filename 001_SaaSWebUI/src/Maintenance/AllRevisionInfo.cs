using System.Collections.Generic;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Script.Serialization;
using JsonReadWrite;
using ServiceManager.Service.Common;
using CentralConfig.Contract;
using HEAT.Cache;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Maintenance
{
    /// <summary>
    /// Global revision info
    /// </summary>
    public class AppRevisionInfo
    {
        /// <summary>
        /// Application ID
        /// </summary>
        public string AppId;

        /// <summary>
        /// Application display name
        /// </summary>
        public string AppDisplayName;

        /// <summary>
        /// DB revision if successfully read
        /// </summary>
        public int? AppDBRevision;

        /// <summary>
        /// Error message if failed to read
        /// </summary>
        public string ErrorMessage;
    }

    public class AllRevisionInfo
    {
        public int ExpectedDBRevision;

        public List<AppRevisionInfo> AppRevisions;

        public AllRevisionInfo()
        {
            AppRevisions = new List<AppRevisionInfo>();
        }
    }
}
