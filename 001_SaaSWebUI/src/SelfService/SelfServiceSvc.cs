/*
 * Web methods that feed the self-service dashboard. Each builds a Dashboard.CommandList of entries
 * and returns it as the single item of a GenericResult's Data array. Four of the five methods call
 * SessionAssert(500) first, and three return an empty list with Code 0 when the SelfService
 * feature is not licensed. Three methods time themselves with the Logger's performance log, which
 * uses the session set by the HttpContext constructor. ValidationList reads records straight from
 * the database, while the others rely on action, FAQ, announcement and saved-search controllers.
 */
using SaaS.WebUI;
using System.Data;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System;
using SaaS.WebUI.Action;
using System.ServiceModel;
using ServiceManager.Logging.Central;
using System.Web.Services.Protocols;
using SaaS.WebUI.ObjectWorkspace;
using Models = HEAT.SelfService.Models.Services;
using HEAT.FAQ.Models;
using System.Text.RegularExpressions;
using HEAT.ValidationList.Models;
using HEAT.SelfService.Models.Services;
using HEAT.ValidationList.Controllers;
using HEAT.ServiceCatalog.Models;
using SaaS.WebUI.Action.Models;
using SaaS.WebUI.Licensing;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.SelfService
{
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public partial class SelfServiceSvc : Services.AppWebService
    {
        /// <summary>
        /// Only the HttpContext constructor assigns this; the parameterless constructor leaves it
        /// unset, and it is what every performance log call receives.
        /// </summary>
        ISession httpsessioncore;
        public SelfServiceSvc():base()
        {

        }

        public SelfServiceSvc(HttpContext httpContext) : base (httpContext)
        {
            // Converts the base SessionContext into the ISession form that Logger.LogPerformance
            // takes.
            httpsessioncore = SaaS.WebUI.Context.ContextConverter.Convert(SessionContext);
        }
        private static string StripHTML(string inputString)
        {
            // Comments are removed before tags. The comment pattern is greedy, and . does not
            // match newlines, so on one line it removes everything from the first <!-- to the last
            // -->. The tag pattern is lazy and can span lines through (.|\n), so "<p>Hi</p>"
            // becomes "Hi". Callers pass "" in place of null.
            return Regex.Replace(
              Regex.Replace(inputString, @"<!--.*-->", string.Empty), @"<(.|\n)*?>", string.Empty).Trim();
        }

        /// <summary>
        /// Return the actions of the given type for a business object
        /// </summary>
        /// <param name="sTableRef"></param>
        /// <param name="_ActionType"></param>
        /// <returns></returns>
        [WebMethod(Description = "Return new failure commands list")]
        public Services.GenericResult GetObjectQuickActionsByType(string sTableRef, string _ActionType)
        {
            System.DateTime performanceStartTime;
            // The start time is taken before SessionAssert and the controller call, so the logged
            // duration covers the whole request.
            bool isPerformanceLogEnabled = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out performanceStartTime);

            SessionAssert(500);

            Dashboard.CommandList model = new Dashboard.CommandList();
            // The model exists before this check so an unlicensed caller still gets an empty list
            // with Code 0. This early return skips the performance log entry.
            if (!LicensedFeatures.SelfService)
            {
                return new Services.GenericResult { Code = 0, Data = new object[] { model } };
            }
            List<ActionListItem> actionList = ActionController.GetActionsListByType(sTableRef, AppUser, _ActionType, SessionContext);
            foreach (ActionListItem a in actionList)
            {
                // The description falls back to the action's name when it is null or empty. The
                // third argument is null, so no client command is attached, and the ActionListItem
                // itself is passed as the entry's data.
                model.AddCommand(a.Name, string.IsNullOrEmpty(a.Description) ? a.Name : a.Description, null, a);
            }
            Services.GenericResult result = new Services.GenericResult { Data = new object[] { model } };
            if (isPerformanceLogEnabled)
            {
                string contextData = string.Format("sTableRef = {0}, _ActionType = {1}", sTableRef, _ActionType);
                // The context string records the inputs, so slow calls can be matched to their
                // table and action type.
                Logger.Instance.LogPerformance(httpsessioncore, System.Web.HttpContext.Current.Request.UserHostAddress, performanceStartTime, "SelfService.GetObjQukActnsByType", string.Empty, contextData);
            }
            return result;

        }


        /// <summary>
        /// Return top announcements
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        [WebMethod(Description = "Return top announcements")]
        public Services.GenericResult GetAnnouncements(int count)
        {
            System.DateTime performanceStartTime;
            bool isPerformanceLogEnabled = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out performanceStartTime);

            SessionAssert(500);

            // The work is delegated to the two-argument overload; this method only adds the
            // session check and the timing around it.
            Services.GenericResult result = GetAnnouncements(count, true);

            if (isPerformanceLogEnabled)
            {
                string contextData = string.Format("count = {0}", count);
                Logger.Instance.LogPerformance(httpsessioncore, System.Web.HttpContext.Current.Request.UserHostAddress, performanceStartTime, "SelfService.GetAnnouncements", string.Empty, contextData);
            }
            return result;
        }

        /// <summary>
        /// Return Alerts topics
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        [WebMethod(Description = "Return Alerts topics")]
        public Services.GenericResult GetAlertsExt(string searchId, string sortBy, string sortOrder, int count)
        {
            // Unlike the other methods, this one makes no session assertion, license check or
            // timing. It passes the sort settings, 0 and count to the saved search and converts
            // the result with Generalize.
            return Generalize(Dashboard.CommandListController.RunSavedSearch(SessionContext, null, searchId, null, sortBy, sortOrder, 0, count));
        }

        /// <summary>
        /// Return top FAQ topics
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        [WebMethod(Description = "Return top FAQ topics")]
        public Services.GenericResult GetTopTopics(int count)
        {
            Dashboard.CommandList model = new Dashboard.CommandList();
            // Here the license check comes before the timer and SessionAssert, so unlicensed calls
            // return without either.
            if (!LicensedFeatures.SelfService)
            {
                return new Services.GenericResult { Code = 0, Data = new object[] { model } };
            }
            System.DateTime performanceStartTime;
            bool isPerformanceLogEnabled = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out performanceStartTime);
            SessionAssert(500);
            // Requests above 30 are capped, so 50 becomes 30. Zero and negative values pass
            // through unchanged to GetArticles.
            if (count > 30)
            {
                count = 30;
            }
            List<Article> articles = HEAT.FAQ.Controllers.FAQController.GetArticles(SessionContext, count, true);

            foreach (Article listItem in articles)
            {
                // Null question or answer text is coalesced to "" so StripHTML never receives
                // null.
                string question = StripHTML(listItem.Question ?? "");
                string answer = StripHTML(listItem.Answer ?? "");

                // Each entry carries a ShowRecord command that opens the FAQ record by RecId in
                // the object workspace. The same RecId is repeated in the entry's data.
                model.AddCommand(question, answer, new global::HEAT.SelfService.Models.Services.ClientCommand
                {
                    CommandId = "ShowRecord",
                    Confirmation = null,
                    Scope = "TabByObjectRef:FAQ#:ObjectWorkspace",
                    CommandData = new Services.JSObject { { "RecId", listItem.RecId } }
                },
                new Services.JSObject
                {
                    { "RecId", listItem.RecId }
                });
            }
            Services.GenericResult result = new Services.GenericResult { Code = 0, Data = new object[] { model } };
            if (isPerformanceLogEnabled)
            {
                string contextData = string.Format("count = {0}", count);
                Logger.Instance.LogPerformance(httpsessioncore, System.Web.HttpContext.Current.Request.UserHostAddress, performanceStartTime, "SelfService.GetTopTopics", string.Empty, contextData);
            }
            return result;
        }

        /// <summary>
        /// Return Top results from the ValidationList
        /// </summary>
        /// <param name="strRecId"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        [
        WebMethod(Description = "Return Validation list result")]
        public Services.GenericResult ValidationList(string strRecId, int count, List<string> auxFields, string CommandId, string CommandScope, List<ValidationListConstraint> constraintParams)
        {
            SessionAssert(500);

            Dashboard.CommandList model = new Dashboard.CommandList();
            if (!LicensedFeatures.SelfService)
            {
                return new Services.GenericResult { Code = 0, Data = new object[] { model } };
            }

            // Only counts above 60 are reset, and they become 30. A count of 45 stays 45, while 61
            // becomes 30.
            if (count > 60)
            {
                count = 30;
            }

            // The connection is disposed at the end of this block, so all records must be read
            // inside it.
            using (DataLayer.Connection DBConn = new DataLayer.Connection(SessionContext))
            {
                SCValidationListDef vl = SCValidationListController.GetValidationDef(strRecId, DBConn);
                ValidationList vvl = new ValidationList(SessionContext);
                // Apply constraints set by client, eg. configuration item's family
                if (constraintParams != null)
                {
                    // Constraints from the client replace the definition's QueryNameValue as a
                    // whole, rather than being merged with it.
                    vl.QueryNameValue = constraintParams;
                }

                DataLayer.ObjectQuery q = vvl.MakeQuery(null, DBConn, vl, null, SessionContext);
                // Top limits the number of rows the query returns to the adjusted count.
                q.Top = count;
                if (auxFields != null)
                {
                    foreach (string field in auxFields)
                    {
                        // Each extra field is added to the query only if the user has view access
                        // to it on the list's table.
                        q.AddFieldIfHasViewAccess(vl.TableRef, field);
                    }
                }
                // The connection must be set before the foreach, because enumerating the query
                // runs it.
                q.Connection = DBConn;
                foreach (DataLayer.Record r in q)
                {
                    // The record's RecId is read once and reused in both the command data and the
                    // entry's data.
                    object recId = r.of[vl.TableRef, "RecId"].GetValue();
                    Services.JSObject auxData = new Services.JSObject();
                    auxData.Add("RecId", recId);
                    if (auxFields != null)
                    {
                        foreach (string field in auxFields)
                        {
                            auxData.Add(field, r.of[vl.TableRef, field].GetValue());
                        }
                    }
                    // The display text serves as both title and description. The scope is built
                    // from the list's TableRef, so ShowRecord opens a tab for that table.
                    model.AddCommand(vvl.Display(r), vvl.Display(r), new global::HEAT.SelfService.Models.Services.ClientCommand
                    {
                        CommandId = "ShowRecord",
                        Confirmation = null,
                        Scope = "TabByObjectRef:" + vl.TableRef + ":ObjectWorkspace",
                        CommandData = new Services.JSObject { { "RecId", recId } }
                    },
                    auxData);
                }
            }
            // The result is Code 0 with the filled model, or with an empty model if the query
            // matched no rows.
            return new Services.GenericResult { Code = 0, Data = new object[] { model } };         
        }
    }
}
