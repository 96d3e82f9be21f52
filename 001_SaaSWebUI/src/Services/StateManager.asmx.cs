/*
 * A script-callable web service that stores per-user UI state and dashboard layouts as JSON option
 * values through UserOptionController. The web methods run the base session check and then hand
 * off to static overloads that take an ISessionContext, so the same saves can run without a web
 * request. Each static save opens its own connection and times itself with LogHelperBlockTimer. A
 * static helper rewrites favourite-field captions in stored JSON using table metadata.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Script.Serialization;
using DataLayer;
using JsonReadWrite;
using Microsoft.AspNetCore.Http;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json.Linq;
using SaaS.WebUI.LogHelper;
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.Services
{
	/// <summary>
	/// Summary description for StateManager
	/// </summary>
	[WebService(Namespace = "SaaS.WebUI.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[System.Web.Script.Services.ScriptService]
	public partial class StateManager : AppWebService
	{
		/// <summary>
		/// State names that start with these prefixes are saved with the prefix itself as the login
		/// id instead of the caller's login id.
		/// </summary>
		private const string DEFAULT_SEARCH_KEY = "$Default$";
		private const string DEFAULT_FIELDS_KEY = "$DefaultFields$";

		public StateManager()
        {
		}

        public StateManager(HttpContext httpContext) : base(httpContext)
        {
        }

        [WebMethod(Description = "Return a single component name/value state option", EnableSession = true)]
		public JSObject LoadComponentState(string name)
        {
            base.SessionAssert(500);
            JSObject data = GetComponentState(SessionContext, name);
			return  data;
		}

        [WebMethod(Description = "Saves Dashboard Configuration", EnableSession = true)]
        public bool SaveDashboardPersonalization(string name, string jsonValue)
        {
            base.SessionAssert(500);
            SaveDashboardPersonalization(SessionContext, name, jsonValue);
            return true;
        }

        public static void SaveDashboardPersonalization(DataLayer.ISessionContext context, string name, string jsonValue)
        {
            LogHelperBlockTimer blocktimer = new LogHelperBlockTimer(context, "StateManager:SaveDashboardPersonalization");
            using (Connection connection = new Connection(context))
            {
                // The option key combines role and name: role "Admin" and name "Home" give
                // "$Admin#->Home". It is stored under the caller's login id, so each role keeps
                // its own layout for each user.
                UserOptionController.SaveDefaultOption("$" + context.CurrentRole() + "#->" + name, jsonValue, context.LoginID(), connection);
            }
            // The timing log is written only after the save returns normally.
            blocktimer.EndTimingAndWriteLog();
        }

        public static void SaveComponentState(DataLayer.ISessionContext context, string name, string jsonValue)
        {
            LogHelperBlockTimer blocktimer = new LogHelperBlockTimer(context, "StateManager:SaveComponentState");

            string loginid = context.LoginID();
            // "$DefaultFields$" does not start with "$Default$" because the ninth character
            // differs, so names with that prefix reach the second branch.
            if (name.StartsWith(DEFAULT_SEARCH_KEY))
            {
                loginid = DEFAULT_SEARCH_KEY;
            }
            else if (name.StartsWith(DEFAULT_FIELDS_KEY))
            {
                loginid = DEFAULT_FIELDS_KEY;
            }

            using (Connection connection = new Connection(context))
            {
                UserOptionController.SaveDefaultOption(name, jsonValue, loginid, connection);
            }
            blocktimer.EndTimingAndWriteLog();
        }

        /// <summary>
        /// Returns optionData with each favourite field's caption replaced by the current display
        /// name from the metadata of table name. Any exception during parsing or lookup returns the
        /// input unchanged.
        /// </summary>
        static string TryToTranslateStateItemData(string name, string optionData, DataLayer.ISessionContext context, IConnection connection)
        {
            try
            {
                Dictionary<string, object> optionValues = JsonObject.JsonToDictionary(optionData);
                if (optionValues.ContainsKey("FavouriteFields"))
                {
                    // FavouriteFields may be the list itself or an object whose Fields entry is
                    // the list. Any other shape leaves fields null, and nothing is changed.
                    List<object> fields = optionValues["FavouriteFields"] as List<object>;
                    if (fields == null)
                    {
                        Dictionary<string, object> favoriteFields = optionValues["FavouriteFields"] as Dictionary<string, object>;
                        if (favoriteFields != null)
                        {
                            if (favoriteFields.ContainsKey("Fields"))
                            {
                                fields = favoriteFields["Fields"] as List<object>;
                            }
                        }
                    }

                    if (fields != null)
                    {
                        ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(name, context, connection);
                        foreach (object field in fields)
                        {
                            JArray jField = field as JArray;
                            if (jField != null)
                            {
                                // Each entry is a JArray holding the name and then the caption.
                                // The name is cut after the first dot, so "Table.Status" becomes
                                // "Status"; a name without a dot stays whole because IndexOf
                                // returns -1.
                                string fieldName = jField[0].ToString();
                                int indexOf = fieldName.IndexOf('.');
                                fieldName = fieldName.Substring(indexOf + 1);

                                // Only names found in the metadata get a new caption; the others
                                // keep their stored text.
                                if (tableMetaData.Fields.ContainsKey(fieldName))
                                    jField[1] = tableMetaData.Fields[fieldName].DisplayName;
                            }
                        }
                    }
                }
                return JsonObject.DictionaryToJson(optionValues);
            }
            catch
            {
                //No required actions. In the fail case return unchanged data.
                return optionData;
            }
        }

        [WebMethod(Description = "Save state option value", EnableSession = true)]
		public bool SaveComponentState(string name, string jsonValue)
        {
            base.SessionAssert(500);
            SaveComponentState(SessionContext, name, jsonValue);
            return true;
        }

    }
}
