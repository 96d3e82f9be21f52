/*
 * Response shape returning a list of users as NameDisplayPair entries, alongside status and
 * failure reason.
 */
using System.Collections.Generic;
using ServiceManager.AppServer.Contract;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public class OBTATECGetUsersResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public List<NameDisplayPair> usersList { get; set; }
    }
}
