/*
 * Response shape returning a list of roles as NameDisplayPair entries, alongside status and
 * failure reason.
 */
using ServiceManager.AppServer.Contract;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public class OBTATECGetRolesResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public List<NameDisplayPair> rolesList { get; set; }
    }
}
