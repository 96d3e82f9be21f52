/*
 * Integration roles result: status, failure reason, and roles as NameDisplayPair entries under
 * roleList rather than rolesList.
 */
using ServiceManager.AppServer.Contract;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationGetRolesResponse
    {
        public string status { get; set; }
        public List<NameDisplayPair> roleList { get; set; }
        public string exceptionReason { get; set; }
    }
}
