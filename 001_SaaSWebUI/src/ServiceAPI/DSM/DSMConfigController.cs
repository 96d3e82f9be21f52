/*
 * Defines the data types for the DSM integration settings: an exception that carries the id of the
 * tenant already holding a web service URL, a response bundle of configuration, team, API key and
 * script service lists, and a URL test outcome.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using JsonReadWrite;
using SaaS.WebUI.Action;
using DataLayer.Security.APIKeys;
using ScriptActionAPI.Web;

namespace SaaS.WebUI.ServiceAPI.DSM
{
    public class DSMDuplicateWebServiceUrlAddress : Exception
    {
        public string UsedByTeantId = "";
        public DSMDuplicateWebServiceUrlAddress(string message, string usedBy) : base(message)
        {
            UsedByTeantId = usedBy;
        }
    }

    public class DSMIntegrationConfigResponse
    {
        public DSMIntegrationConfigResponse()
        {
            this.TeamList = new List<string[]>();
            this.OldConfig = new List<string>();
            this.APIKeyList = new List<string[]>();
        }
        public DSMConfiguration DsmConfig { get; set; }
        public List<string[]> TeamList { get; set; }
        public List<string> OldConfig { get; set; }
        public bool NewConfigTableExist = false;
        public List<string[]> APIKeyList { get; set; }
        /// <summary>
        /// The constructor does not create this list, so it stays null until assigned.
        /// </summary>
        public List<string[]> ListScriptServices { get; set; }
    }

    public class DSMUrlTestResult
    {
        public bool success;
        public string message = "";
    }
}
