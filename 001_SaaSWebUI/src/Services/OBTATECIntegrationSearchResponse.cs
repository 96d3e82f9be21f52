/*
 * Search result with status and failure reason; objList nests lists, so each inner list holds a
 * group of WebServiceBusinessObject entries.
 */
using System.Collections.Generic;
using System.Web;
using ServiceManager.AppServer.Contract;
using DataLayer.Mapping;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationSearchResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public List<List<WebServiceBusinessObject>> objList { get; set; }
    }
}
