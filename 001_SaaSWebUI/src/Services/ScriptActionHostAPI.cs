using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Xml;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI;
using SaaS.WebUI.Action;
using SaaS.WebUI.ServiceAPI;
using ServiceManager.DataLayer;
using ServiceManager.Logging;
using DataLayer;
using DataLayer.Scripts;

namespace SaaS.WebUI.Services
{
	[WebService(Namespace = "SaaS.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[System.Web.Script.Services.ScriptService]
	public class ScriptActionHostAPI : ServiceAPIBase
	{
        /// <summary>
        /// Execute action.
        /// </summary>
        /// <param name="sessionKey">The session key.</param>
        /// <param name="tenantId">The tenant id from LoggingContext.</param>
        /// <param name="recId"></param>
        /// <param name="script">The script.</param>
        /// <returns></returns>
        [WebMethod]
        public bool Execute(string sessionKey, string tenantId, string tableRef, string recId, string script)
        {
            ScriptActionDef actionDef = new ScriptActionDef() { ExecutionIsAllowed = true, ActionDef = new MetaDataDefinition.Revisions.R1.ScriptActionMetaData() { ExecScript = script, TableRef = tableRef } };

            var key = SessionKey.Parse(sessionKey);

            var ctx = new LoggingContext(key != null ? key.TenantID : tenantId);
            var logger = new LogAccess();

            try
            {
                logger.LogInfo("ScriptActionExecute", SubSystemID.HOST_INTEGRATION, ctx, "ScriptActionHostAPI.Execute - Start executing Quick Action");

                SaveAndActionResponse rtn = SaveBatch.ExecuteSingleQuickAction(GetSessionContext(sessionKey), new ExecuteAction(), actionDef, recId);
                if (rtn.status == "OK")
                {
                    logger.LogInfo("ScriptActionExecute", SubSystemID.HOST_INTEGRATION, ctx, "ScriptActionHostAPI.Execute - Finish executing Quick Action");
                }
                else
                {
                    logger.LogError(SubSystemID.HOST_INTEGRATION, ctx, new Exception(rtn.errors.GetMessageText()), "ScriptActionHostAPI.Execute - Error executing Quick Action");
                }

                return rtn.status == "OK";
            }
            catch (Exception ex)
            {
                logger.LogError(SubSystemID.HOST_INTEGRATION, ctx, ex, "ScriptActionHostAPI.Execute - Error");

                return false;
            }
        }

		/// <summary>
		/// Invokes a GetExternalData script in the Client.
		/// </summary>
		/// <param name="sessionKey">the current session key that is trying to access the data.</param>
		/// <param name="locale">The display locale of the client.</param>
		/// <param name="scriptId">The script definition id to be called.</param>
		/// <param name="masterObjectName">master business object name</param>
		/// <param name="masterObject">record values for the master object serialized as an XML table</param>
		/// <param name="args">Arguments that are passed to the Client script serialized as XML elements</param>
		/// <returns>returns the values from the script serialized as an XML table.</returns>
		[WebMethod()]
		public string GetExternalData(string sessionKey, string locale, string scriptId, string masterObjectName, string masterObject, string args)
		{
			return ToXmlText(ScriptHost.GetExternalData(
				GetSessionContext(sessionKey),
				locale, scriptId, 
                masterObjectName, ToDictionary(masterObject), ToDictionary(args)));
		}



		/// <summary>
		/// Invokes a GetExternalData script in the Client.
		/// </summary>
		/// <param name="sessionKey">the current session key that is trying to access the data.</param>
		/// <param name="locale">The display locale of the client</param>
		/// <param name="scriptId">The script definition id to be called.</param>
		/// <param name="masterObjectName">master business object name</param>
		/// <param name="masterObject">xml dump of full master object record in a SerializableDictionary</param>
		/// <param name="validatorRef">validator Name</param>
		/// <param name="validatedFieldTableRef">validated Field TableRef</param>
		/// <param name="validatedField">validated Field</param>
		/// <param name="args">Arguments that are passed to the Client script serialized as a SerializableDictionary</param>
		/// <returns>returns the values from the script serialized as a SerializableDictionary.</returns>
		[WebMethod()]
		public string GetExternalPicklistData(string sessionKey, 
			string locale, 
			string scriptId, 
			string masterObjectName, string masterObject, 
			string validatorRef, 
			string validatedFieldTableRef, 
			string validatedField, 
            string args)
		{
			return ToXmlText(ScriptHost.GetExternalPicklistData(GetSessionContext(sessionKey),
				locale, scriptId, 
                masterObjectName, ToDictionary(masterObject), 
				validatorRef, 
				validatedFieldTableRef, 
				validatedField, 
				ToDictionary(args)));
		}

		/// <summary>
		/// executes SynchronizeData in the Client
		/// </summary>
		/// <param name="sessionKey">the current session key that is trying to access the data.</param>
		/// <param name="scriptId">The script definition id to be called.</param>
		/// <param name="scriptArgs">Arguments that are passed to the Client script serialized as XML elements</param>
		/// <returns></returns>
		[WebMethod()]
		public void SynchronizeData(string sessionKey, string scriptId, string scriptArgs)
		{
            ScriptHost.SynchronizeData(GetSessionContext(sessionKey), scriptId, ToDictionary(scriptArgs));
		}
        [WebMethod()]
        public void SynchronizeDataAsync(string sessionKey, string scriptId, string scriptArgs, int waitforSeconds)
        {
            ScriptHost.SynchronizeDataAsync(GetSessionContext(sessionKey), scriptId, ToDictionary(scriptArgs), waitforSeconds);
        }

        [WebMethod]
        public void SynchronizeDataForBO(string sessionKey, string boDesignerName, string scriptArgs)
        {
            var context = GetSessionContext(sessionKey);
            var scriptId = ScriptUtility.GetScriptId(context, boDesignerName);

            ScriptHost.SynchronizeDataAsync(context, scriptId, ToDictionary(scriptArgs), ScriptUtility.GetScriptWaitTime());// script wait time

        }

		#region serialization

        public static IDictionary<string, object> ToDictionary(string xmlOrJson)
        {
            if (String.IsNullOrEmpty(xmlOrJson))
                return null;

            char firstChar = '\0';
            for (int i = 0; i < xmlOrJson.Length; ++i)
            {
                if (!Char.IsWhiteSpace(xmlOrJson[i]))
                {
                    firstChar = xmlOrJson[i];
                    break;
                }
            }

            if (firstChar == '{')   // deduce the format is JSON
                return ((Dictionary<string,object>)JsonReadWrite.JsonObject.JsonToDictionary(xmlOrJson));


            XmlReader reader = XmlReader.Create(new StringReader(xmlOrJson));

            var serializableDictionary = new SaaS.Shared.SerializableDictionary<string, object>();

            serializableDictionary.ReadXml(reader);

            return serializableDictionary;
        }



		/// <summary>
		/// Convert the full table into the 'xml' format of the table
		/// </summary>
		/// <param name="table"></param>
		/// <returns></returns>
		public static string ToXmlText(DataTable table)
		{
			if (table == null)
				return null;

			StringBuilder output = new StringBuilder(8 * 1024); // 8K

			table.WriteXml(new StringWriter(output), XmlWriteMode.WriteSchema, true);

			return output.ToString();
		}


		#endregion serialization


        private ISessionContext GetSessionContext(string sessionKey)
        {
            SessionInfo info = SaaS.WebUI.Management.ManagementInstance.ValidateSession(sessionKey, true, null);

            Microsoft.AspNetCore.Http.HttpContext httpContext = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);

            SessionContext session = new SessionContext(info, httpContext);

            return session;
        }
    }
}
