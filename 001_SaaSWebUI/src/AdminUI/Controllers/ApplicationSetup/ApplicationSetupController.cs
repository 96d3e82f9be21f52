/*
 * Static helpers behind the application setup wizard: they record which wizard pages are done, and
 * they apply or undo the setup choices made for services, service categories, teams, lifecycle
 * business rules, workspaces, change types, the change dashboard, request offerings, branding and
 * users. Progress and deactivated items are kept as state objects through StateTableHelper, keyed
 * by a class string (the literal "page" or a type's full name) and an id, while finished choices
 * are written into real business objects, metadata or dashboards. FinishSection and FinishSetup
 * are the points where pending state is turned into records. FinishSetup also marks the tenant
 * active and clears its cached configuration. Most methods open their own connection or
 * transaction per call, so they can be called one at a time from request handlers.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

using CentralConfig.Contract;

using DataLayer;
using DataLayer.Designers;
using DataLayer.Security.SaaS;
using HEAT.Automation;
using HEAT.Cache;
using HEAT.Logging;

using HEAT.BrandingSettings;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using JsonReadWrite;

using Microsoft.AspNetCore.Http;

using SaaS.BusinessRules;
using SaaS.WebUI.Action;
using SaaS.WebUI.Compression;
using SaaS.WebUI.Context;
using SaaS.WebUI.Dashboard;
using SaaS.WebUI.Dashboard.Definition;
using Query = DataLayer.Query;
using SaaS.WebUI.Management;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.QuickActions.Actions;

using ServiceManager.Logging;
using ServiceManager.MetaDataDefinition;
using ServiceManager.Service.Common;

using System.Net.Mail;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Controllers;
using HEAT.SelfService.Controllers;
using AppServer.Common;
using SaaS.WebUI.Services;
using SaaS.ComponentConfigDefinition;
using HEAT.SelfService.Models.scObjects;
using HEAT.SelfService.Models.scObjects.appPreviewer;

using SaaS.WebUI.AdminUI.Controllers.ApplicationSetup;
using SaaS.Localization.Infrastructure.Controllers;
using HEAT.SelfService.Models.Locations;
using HEAT.SelfService.Models;
using MetaDataDefinition.Revisions.R1;
using SaaS.Revisions;
using SaaS.Data;
using HEAT.ServiceCatalog.Models.DTO;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    static partial class ApplicationSetupController
    {

        #region Shared methods

        /// <summary>
        /// Marks a wizard page done by setting the "completed" value on the state object of class
        /// "page" whose id is the page name, using the caller's connection so several pages can
        /// share it.
        /// </summary>
        public static void PageCompleted(IConnection conn, string page)
        {
            StateTableHelper.SetValue(conn, "page", page, "completed", true);
        }

        /// <summary>
        /// Opens a connection that lasts for one call, for callers that mark a single page.
        /// </summary>
        public static void PageCompleted(ISessionContext ctx, string page)
        {
            using (IConnection conn = new Connection(ctx))
            {
                PageCompleted(conn, page);
            }
        }

        /// <summary>
        /// Lists the ids of every state object of class "page". The completed value is not read, so
        /// any page state object counts, including ones written only to hold other values.
        /// </summary>
        public static List<string> LoadCompletedPages(ISessionContext ctx)
        {
            List<string> res = new List<string>();
            using (IConnection conn = new Connection(ctx))
            {
                // The list is built while the connection is open, so the result stays usable after
                // the using block disposes it.
                foreach (StateObject state in StateTableHelper.GetObjects(conn, "page"))
                {
                    res.Add(state.Id);
                }
            }
            return res;
        }

        /// <summary>
        /// Marks every page name in the array over one shared connection, rather than opening one
        /// per page; an empty array marks nothing.
        /// </summary>
        public static void PagesCompleted(ISessionContext ctx, string[] pages)
        {
            using (IConnection conn = new Connection(ctx))
            {
                foreach (string pg in pages)
                {
                    PageCompleted(conn, pg);
                }
            }
        }

        public static object GetSummaryContent(ISessionContext sessionContext, string processWizardName)
        {
            // Keeps the loaded page ids that begin with the wizard name, ignoring case; for
            // example, with the wizard name "incident", a page "Incident-teams" matches. The
            // filter is lazy but runs over an already loaded list.
            return LoadCompletedPages(sessionContext).Where(page => page.StartsWith(processWizardName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finishing steps run before the tenant is marked active, so the service categories and
        /// teams are applied first; the cache is cleared last so the next read fetches the new
        /// "Active" status.
        /// </summary>
        public static void FinishSetup(ISessionContext ctx)
        {
            FinishIncidentClassification(ctx);
            FinishTeams(ctx);

            CentralConfig.Contract.IConfigServiceAPI svcAPI = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
            // Reports the tenant as "Active" to the central configuration service, together with
            // the current login, role, session and build version.
            svcAPI.SetTenantStatus(ctx.ApplicationID(), ctx.LoginID(), ctx.CurrentRole(), ctx.SessionId(), ManagementUtils.GetBuildVersion(), "Active");


            // Reset cached tenant details to reload them from central config
            HeatCacheKey tenantKey = SecurityController.GetTenantCofigurationCacheKey(ctx.ApplicationID());
            // Removing the cached tenant configuration forces the next lookup to read it from
            // central config again.
            HeatCacheController.Cache.Delete(new string[] { tenantKey.ToString() });

        }

        #endregion

        #region Finishing

        /// <summary>
        /// Applies the pending choices of one wizard section. The name is compared in lower case,
        /// so "Incident" and "INCIDENT" both match. Null or empty names and names with no case do
        /// nothing.
        /// </summary>
        public static void FinishSection(string sectionName, ISessionContext ctx)
        {
            if (string.IsNullOrEmpty(sectionName))
            {
                return;
            }
            switch (sectionName.ToLowerInvariant())
            {
                // Same two steps that FinishSetup runs for the incident area: clear the category
                // state, then create the new teams.
                case "incident":
                    FinishIncidentClassification(ctx);
                    FinishTeams(ctx);
                    break;
                case "change2":
                {
                    // Each change sub-list is finished by the generic controller in this fixed
                    // order: types, CABs, standard templates, dashboard, dashboard parts.
                    ApplicationSetupGenericController.FinishSubSection<ChangeType>(ctx);
                    ApplicationSetupGenericController.FinishSubSection<CAB>(ctx);
                    ApplicationSetupGenericController.FinishSubSection<StandardChangeTemplateItem>(ctx);
                    ApplicationSetupGenericController.FinishSubSection<ChangeDashboard>(ctx);
                    ApplicationSetupGenericController.FinishSubSection<ChangeDashboardPart>(ctx);
                    break;
                }
            }
        }

        #endregion

        #region Service Provided

        /// <summary>
        /// Marks a provided service as not selected and returns its merged view. The out-of-box
        /// flag of an existing state object is kept; a service with no prior state is treated as
        /// out of box (true).
        /// </summary>
        public static ServiceProvided DeactivateServiceProvided(string recId, ISessionContext sessionContext)
        {

            bool isOOTB = true;
            using (var conn = new DataLayer.Connection(sessionContext))
            {
                StateObject existinItem = StateTableHelper.GetObject(conn, typeof(ServiceProvided).FullName, recId);
                if (existinItem != null)
                {
                    isOOTB = existinItem.IsOutOfBox;
                }
                // The state object is rebuilt from scratch, so only the id, class, out-of-box flag
                // and "selected" value are saved.
                StateObject state = new StateObject()
                {
                    Id = recId,
                    Class = typeof(ServiceProvided).FullName,
                    IsOutOfBox = isOOTB
                };
                state["selected"] = false;
                StateTableHelper.SaveObject(conn, state);


                // Reads the item back through the generic loader after saving, then forces
                // selected and standard on the returned copy so it reflects the values just
                // written.
                ServiceProvided storedState = ApplicationSetupGenericController.LoadObjectFromDb<ServiceProvided>(conn, sessionContext, recId);
                storedState.selected = false;
                storedState.standard = isOOTB;
                return storedState;
            }
        }

        /// <summary>
        /// Creates one ServiceCatalog record for each provided service that is selected and not
        /// standard, mapping description to Details and title to both ServiceName and
        /// ValueProposition. Each insert has its own transaction.
        /// </summary>
        static void FinishServicesProvided(ISessionContext ctx)
        {
            List<ServiceProvided> items = ApplicationSetupGenericController.GetListItems<ServiceProvided>(ctx);
            foreach (ServiceProvided item in items)
            {
                if (item.selected && !item.standard)
                {
                    // Add the service offering in the service catalog
                    using (ObjectTransaction t = new ObjectTransaction(ctx))
                    {
                        SaveResponseErrors errors = new SaveResponseErrors();
                        Dictionary<string, object> values = new Dictionary<string, object>();
                        values.Add("Details", item.description);
                        values.Add("ServiceName", item.title);
                        values.Add("ValueProposition", item.title);

                        // The new record id comes from ODB.NewGuid for the tenant's application
                        // id.
                        t.AddInsert(true, "ServiceCatalog#", ODB.NewGuid(ctx.ApplicationID()), values, errors);

                        ExecuteAction actionService = new ExecuteAction();
                        SaveAndActionResponse response = new SaveAndActionResponse();

                        t.Commit();
                    }

                }
            }

        }

        #endregion

        #region Lifecycle actions

        /// <summary>
        /// One lifecycle entry shown in the setup UI: the rule name, whether its action sends
        /// email, whether the rule is enabled, and the id of its action definition.
        /// </summary>
        public class LifecycleDataItem
        {
            public string ruleName;
            public bool isEmail;
            public bool enabled;
            public string actionId;
        }

        /// <summary>
        /// Groups the table's user business rules by the lifecycle point they fire on. The
        /// dictionary key is a status value, or "__new" for rules that run before insert.
        /// </summary>
        public static object LoadLifecycleData(string tableRef, ISessionContext sessionContext)
        {
            List<BusinessRuleDef> rules = BusinessRule.GetUserBusinessRules(sessionContext, tableRef);
            Dictionary<string, List<LifecycleDataItem>> resDict = new Dictionary<string, List<LifecycleDataItem>>();
            foreach (BusinessRuleDef rule in rules)
            {
                // Only rules with exactly one condition that fire after insert or after update, or
                // both, are grouped by status. For example, TriggerEvent AfterUpdate with a
                // ChangeTo condition on Status to "Closed" goes under "Closed".
                if (rule.TriggerConditions.Count == 1 && ((rule.TriggerEvent & BusinessRuleDef.Event.AfterInsert) == BusinessRuleDef.Event.AfterInsert || (rule.TriggerEvent & BusinessRuleDef.Event.AfterUpdate) == BusinessRuleDef.Event.AfterUpdate))
                {
                    BusinessRuleTriggerCondition cond = rule.TriggerConditions[0];
                    // NullOrZero conditions are accepted on any field, but ChangeTo conditions
                    // only on Status; the key is always the condition's ToValue as text.
                    if (cond.Type == BusinessRuleTriggerConditionType.NullOrZero || (cond.Type == BusinessRuleTriggerConditionType.ChangeTo && cond.FieldName == "Status"))
                    {
                        string key = cond.ToValue.ToString();
                        if (!resDict.ContainsKey(key))
                        {
                            resDict[key] = new List<LifecycleDataItem>();
                        }
                        resDict[key].Add(new LifecycleDataItem() { ruleName = rule.Name, isEmail = rule.ActionType == "SendEmail", enabled = !rule.Disable, actionId = rule.ActionDefinition.Id.ToString() });
                    }
                }
                else if (rule.TriggerConditions.Count == 0 && rule.TriggerEvent == BusinessRuleDef.Event.BeforeInsert)
                {
                    if (!resDict.ContainsKey("__new"))
                    {
                        resDict["__new"] = new List<LifecycleDataItem>();
                    }
                    resDict["__new"].Add(new LifecycleDataItem() { ruleName = rule.Name, isEmail = rule.ActionType == "SendEmail", enabled = !rule.Disable, actionId = rule.ActionDefinition.Id.ToString() });
                }
            }
            // Returned as a dictionary of lists; statuses with no rules get no key at all.
            return resDict;
        }

        /// <summary>
        /// Looks up the rule by name, flips its Disable flag to the opposite of enable, and writes
        /// the whole rule back.
        /// </summary>
        public static void EnableBusinessRule(string ruleName, bool enable, ISessionContext sessionContext)
        {
            BusinessRuleDef rule = BusinessRule.GetBusinessRule(sessionContext, ruleName);
            rule.Disable = !enable;
            BusinessRule.UpdateUserBusinessRule(sessionContext, rule);
        }

        /// <summary>
        /// Replaces the rule that fires at a lifecycle point with a new rule running the given
        /// quick action. Status "__new" gives a BeforeInsert rule with no conditions; any other
        /// status gives an after-insert-or-update rule that fires when Status changes to that
        /// value.
        /// </summary>
        public static LifecycleDataItem ChangeRuleAction(ISessionContext ctx, string tableRef, string oldRuleName, string status, string newActionId)
        {
            // The action definition is fetched before the old rule is deleted, so a failing lookup
            // happens before anything has been removed.
            QuickActionMetaData qe = QuickActionsController.GetActionDefinition(newActionId, ctx);

            if (!string.IsNullOrEmpty(oldRuleName))
            {
                // An empty oldRuleName means nothing to replace; the new rule is only added.
                BusinessRule.DeleteBusinessRuleWithAudit(ctx, oldRuleName, tableRef);
            }
            BusinessRuleDef rule = new BusinessRuleDef()
            {
                ActionDefinition = qe,
                ActionType = qe.ActionType,
                Disable = false,
                TableRef = tableRef,
                TriggerConditions = new List<BusinessRuleTriggerCondition>(),
                TriggerEvent = status == "__new" ? BusinessRuleDef.Event.BeforeInsert : BusinessRuleDef.Event.AfterInsert | BusinessRuleDef.Event.AfterUpdate,
                ObjectId = null,
                OtherTableRef = null,
                RelationshipTag = null
            };
            // This is the single ChangeTo-on-Status condition that LoadLifecycleData looks for
            // when it groups rules by status.
            if (status != "__new")
            {
                rule.TriggerConditions.Add(new BusinessRuleTriggerCondition() { ToValue = status, Type = BusinessRuleTriggerConditionType.ChangeTo, FieldName = "Status" });
            }

            // Find an unused name
            List<BusinessRuleDef> rules = BusinessRule.GetUserBusinessRules(ctx, tableRef);
            string baseName = qe.Name;
            int i = 2;
            string newName = qe.Name;
            // Tries the action name, then "Name (2)", "Name (3)" and so on; if "Notify" and
            // "Notify (2)" exist, the new rule is named "Notify (3)".
            while (rules.Count(r => r.Name == newName) != 0)
            {
                newName = $"{baseName} ({i})";
                i++;
            }

            rule.Name = newName;
            BusinessRule.InsertUserBusinessRule(ctx, rule);

            // Returns the same shape LoadLifecycleData produces, so the UI can put it in place of
            // the old entry.
            return new LifecycleDataItem() { ruleName = rule.Name, isEmail = rule.ActionType == "SendEmail", enabled = !rule.Disable, actionId = rule.ActionDefinition.Id.ToString() };
        }

        /// <summary>
        /// Renders an email action's body with fixed text for each field it refers to. The id is
        /// first matched against the names of the table's SendEmail rules; if none match, it is
        /// treated as an action definition id. Any failure in that lookup returns an empty string.
        /// </summary>
        public static string PreviewEmail(string id, string tableRef, ISessionContext ctx)
        {
            string bodyHTML = "";
            SendEmailActionMetaData sendEmail = null;
            foreach (BusinessRuleDef rule in BusinessRule.GetUserBusinessRules(ctx, tableRef))
            {
                if (rule.ActionType == "SendEmail")
                {
                    // The loop does not stop at the first match, so if several SendEmail rules
                    // share the name, the last one listed wins.
                    if (rule.Name == id)
                    {
                        sendEmail = (SendEmailActionMetaData)rule.ActionDefinition;
                    }
                }
            }
            if (sendEmail == null)
            {
                try
                {
                    // The cast is inside the try, so an id that names an action of another type
                    // also returns an empty string.
                    sendEmail = (SendEmailActionMetaData)QuickActionsController.GetActionDefinition(id, ctx);
                }
                catch (Exception)
                {
                    return "";
                }
            }
            List<String> arr = new List<string>();

            // Builds one value per expression in the same order as sendEmail.Expressions, since
            // body markers refer to expressions by their index.
            foreach (ExpressionMetaData exp in sendEmail.Expressions)
            {
                // Only expressions that refer to exactly one field get a value chosen by field
                // name; expressions with zero or several fields get an empty string.
                if (exp.FieldRefs.Count == 1)
                {
                    switch (exp.FieldRefs[0])
                    {
                        case "ActualCategory":
                            arr.Add("Desktop Software");
                            break;
                        case "Category":
                            arr.Add("Desktop Software");
                            break;
                        case "CauseCode":
                            arr.Add("Software");
                            break;
                        case "ClosedBy":
                            arr.Add("JohnD");
                            break;
                        case "ClosedDateTime":
                            arr.Add("10/1/2010");
                            break;
                        case "ClosedDuration":
                            arr.Add("32400");
                            break;
                        case "CreatedBy":
                            arr.Add("PeterK");
                            break;
                        case "CreatedDateTime":
                            arr.Add("9/2/2010");
                            break;
                        case "Email":
                            arr.Add("customer@customercompany.org");
                            break;
                        case "BusinessUnitID":
                            arr.Add("11222");
                            break;
                        case "FirstCallResolution":
                            arr.Add("0");
                            break;
                        case "Impact":
                            arr.Add("Medium");
                            break;
                        case "IncidentNumber":
                            arr.Add("10421");
                            break;
                        case "IsNotification":
                            arr.Add("1");
                            break;
                        case "IsVIP":
                            arr.Add("1");
                            break;
                        case "IsWorkAround":
                            arr.Add("0");
                            break;
                        case "LastModBy":
                            arr.Add("MaryT");
                            break;
                        case "LastModDateTime":
                            arr.Add("10/1/2010");
                            break;
                        case "Phone":
                            arr.Add("(555) 555-0100");
                            break;
                        case "Priority":
                            arr.Add("2");
                            break;
                        case "ProfileFullName":
                            arr.Add("Alex Rivera");
                            break;
                        case "Resolution":
                            arr.Add("Network cable has been provided.");
                            break;
                        case "Service":
                            arr.Add("Desktop Service");
                            break;
                        case "SLA":
                            arr.Add("Tech Support");
                            break;
                        case "Source":
                            arr.Add("Email");
                            break;
                        case "Status":
                            arr.Add("Closed");
                            break;
                        case "Subject":
                            arr.Add("RAS server has an out of date Anti Virus Solution.");
                            break;
                        case "Symptom":
                            arr.Add("Request for hardware.");
                            break;
                        case "Urgency":
                            arr.Add("Medium");
                            break;
                        case "LoginId":
                            arr.Add("RMiller");
                            break;
                        case "Owner":
                            arr.Add("JSmith");
                            break;
                        case "OwnerTeam":
                            arr.Add("Desktop Support");
                            break;
                        case "ResolvedDateTime":
                            arr.Add("10/1/2010 14:30");
                            break;
                        case "ResolvedBy":
                            arr.Add("JSmith");
                            break;
                        case "OwnerEmail":
                            arr.Add("jsmith@company.org");
                            break;
                        case "OwnerTeamEmail":
                            arr.Add("change@company.org");
                            break;
                        case "OwnerFullName":
                            arr.Add("John Smith");
                            break;
                        case "CustomerLocation":
                            arr.Add("US - Pleasanton");
                            break;
                        case "IsReportedByAlternateContact":
                            arr.Add("0");
                            break;
                        case "AlternateContactEmail":
                            arr.Add("customer22@customercompany.org");
                            break;
                        case "TypeOfIncident":
                            arr.Add("Failure");
                            break;
                        case "AlternateContactPhone":
                            arr.Add("(555) 555-0101");
                            break;
                        case "TeamManagerEmail":
                            arr.Add("rmiller@company.org");
                            break;
                        case "CustomerDepartment":
                            arr.Add("Technical Support");
                            break;
                        case "ActualService":
                            arr.Add("Desktop Service");
                            break;
                        case "CostPerMinute":
                            arr.Add("");
                            break;
                        case "CreateByType":
                            arr.Add("");
                            break;
                        case "GridRowColor":
                            arr.Add("");
                            break;
                        case "IsInFinalState":
                            arr.Add("1");
                            break;
                        case "IsReclassifiedForResolution":
                            arr.Add("1");
                            break;
                        case "IsResolutionBreached":
                            arr.Add("1");
                            break;
                        case "IsResponseBreached":
                            arr.Add("1");
                            break;
                        case "PreviousState":
                            arr.Add("Resolved");
                            break;
                        case "ResolvedByIncidentNumber":
                            arr.Add("11234");
                            break;
                        case "TotalTimeSpent":
                            arr.Add("2300");
                            break;
                        case "RespondedBy":
                            arr.Add("customer@customercompany.org");
                            break;
                        case "RespondedDateTime":
                            arr.Add("9/28/2010 12:22");
                            break;
                        case "ResolvedByType":
                            arr.Add("Agent");
                            break;
                        case "ReportedBy":
                            arr.Add("customer@customercompany.org");
                            break;
                        case "Description":
                            arr.Add("The Anti Virus software installed on the RAS server is currently out of date and requires an update.");
                            break;
                        case "RequestorFullName":
                            arr.Add("John Doe");
                            break;
                        case "RiskLevel":
                            arr.Add("Medium (36 of 100)");
                            break;
                        case "ChangeNumber":
                            arr.Add("17");
                            break;
                        // Fields not listed above get an empty string, so their markers disappear
                        // from the preview.
                        default:
                            arr.Add("");
                            break;
                    }
                }
                else
                    arr.Add("");
            }

            // Matches markers of the form $(n), with n one or more digits, that index into the
            // values built above.
            Regex r = new Regex(@"\$\((\d+)\)");
            try
            {
                // Each marker is replaced by arr[n]; for example, "Hi $(0)" with arr[0] = "Closed"
                // gives "Hi Closed".
                bodyHTML = r.Replace(sendEmail.BodyText, match => arr[Int32.Parse(match.Groups[1].Value)]);
            }
            catch (Exception)
            {
                // An index past the end of the list, or a number too large for Int32, throws; the
                // raw body is then returned unchanged rather than a partial preview.
                return sendEmail.BodyText;
            }
            return bodyHTML;
        }

        #endregion

        #region Customer Classification

        /// <summary>
        /// Returns fixed flags without reading ctx or any stored data: only Individual is true.
        /// </summary>
        public static object LoadCustomerClassification(ISessionContext sessionContext)
        {
            return new
            {
                Company = false,
                Individual = true,
                Department = false
            };
        }

        public static void SaveCustomerClassification(object customerClassification, ISessionContext sessionContext)
        {
        }

        #endregion

        #region Customer segmentation

        /// <summary>
        /// Reads the saved segmentation classification and the company and department lists over
        /// one connection. A missing stored value becomes enum value 0.
        /// </summary>
        public static object LoadSegmentationData(ISessionContext ctx)
        {
            using (var conn = new DataLayer.Connection(ctx))
            {
                object segmentationClassification = StateTableHelper.GetValue(conn, "page", "customer-segmentation", "classification");
                return new
                {
                    classification = (SegmentationClassification)(segmentationClassification != null ? Convert.ToInt32(segmentationClassification) : 0),
                    companies = ApplicationSetupGenericController.GetListItems<SegCompanyInformation>(conn, ctx, addEmptyItem: false),
                    departments = ApplicationSetupGenericController.GetListItems<SegDepartmentInformation>(conn, ctx, addEmptyItem: false)
                };
            }
        }

        /// <summary>
        /// Stores the classification as its integer value on the "customer-segmentation" page
        /// state, which LoadSegmentationData converts back to the enum.
        /// </summary>
        public static void SaveSegmentationClassification(ISessionContext ctx, SegmentationClassification classification)
        {
            using (var conn = new DataLayer.Connection(ctx))
            {
                StateTableHelper.SetValue(conn, "page", "customer-segmentation", "classification", (int)classification);
            }
        }

        #endregion

        #region Incident environment

        /// <summary>
        /// Saves a state object for the category that keeps its parent, its title and any earlier
        /// out-of-box flag (true if none), then deactivates the list item through the generic
        /// controller.
        /// </summary>
        public static ServiceCategory DeactivateServiceCategory(string recId, string parentRecId, string title, ISessionContext sessionContext)
        {
            bool isOOTB = true;
            using (var conn = new DataLayer.Connection(sessionContext))
            {
                StateObject existinItem = StateTableHelper.GetObject(conn, typeof(ServiceCategory).FullName, recId);
                if (existinItem != null)
                {
                    isOOTB = existinItem.IsOutOfBox;
                }
                StateObject state = new StateObject()
                {
                    Id = recId,
                    Class = typeof(ServiceCategory).FullName,
                    ParentId = parentRecId,
                    Title = title,
                    IsOutOfBox = isOOTB
                };
                // The state object is saved and the connection closed before DeactivateListItem
                // runs, which opens its own access.
                StateTableHelper.SaveObject(conn, state);
            }

            return ApplicationSetupGenericController.DeactivateListItem<ServiceCategory>(sessionContext, recId, parentRecId);
        }

        /// <summary>
        /// Deletes every ServiceCategory state object, discarding the recorded deactivations once
        /// the incident section is finished.
        /// </summary>
        static void FinishIncidentClassification(ISessionContext ctx)
        {
            using (var conn = new DataLayer.Connection(ctx))
            {
                StateTableHelper.DeleteAllObjects(conn, typeof(ServiceCategory).FullName);
            }
        }

        #endregion

        #region Quick actions

        /// <summary>
        /// Same as the four-argument form with no type filter and no excluded ids.
        /// </summary>
        public static List<string[]> ListQuickActions(ISessionContext ctx, string objectId)
        {
            return ListQuickActions(ctx, objectId, null, null);
        }

        /// <summary>
        /// Projects every quick action the action controller returns for the object, filtered by
        /// qaType, into [id, name] pairs of strings.
        /// </summary>
        public static List<string[]> ListQuickActions(ISessionContext ctx, string objectId, string qaType, string[] exceptIds)
        {
            return ActionController.GetQuickActionsListAll(objectId, qaType, ctx)
                                            .Select(a => new string[] { a.Id.ToString(), a.Name })
                                            .ToList();
        }

        #endregion

        #region Teams

        /// <summary>
        /// Creates one StandardUserTeam record for each team that is selected and not standard,
        /// copying title, email and the service desk flag. Each insert has its own transaction.
        /// </summary>
        static void FinishTeams(ISessionContext ctx)
        {
            List<Team> items = ApplicationSetupGenericController.GetListItems<Team>(ctx);
            foreach (Team item in items)
            {
                if (item.selected && !item.standard)
                {
                    // Add the team in the organization base
                    using (ObjectTransaction t = new ObjectTransaction(ctx))
                    {
                        SaveResponseErrors errors = new SaveResponseErrors();
                        Dictionary<string, object> values = new Dictionary<string, object>();
                        values.Add("Team", item.title);
                        values.Add("TeamEmail", item.email);
                        values.Add("IsServiceDesk", item.isServiceDesk);

                        t.AddInsert(true, "StandardUserTeam#", ODB.NewGuid(ctx.ApplicationID()), values, errors);

                        ExecuteAction actionService = new ExecuteAction();
                        SaveAndActionResponse response = new SaveAndActionResponse();

                        t.Commit();
                    }
                }
            }
        }

        #endregion

        #region Branding and role

        /// <summary>
        /// Lists every role in Frs_def_role with its workspace tabs. Each tab's index is its
        /// position in the role's Workspaces list, which SaveWorkspaceInfo later uses to find the
        /// tab.
        /// </summary>
        public static object LoadRolesAndWorkspaces(ISessionContext ctx)
        {
            List<object> roles = new List<object>();
            using (IConnection conn = new DataLayer.Connection(ctx))
            {
                Query query = new Query();
                query.Connection = conn;
                query.AddTables("Frs_def_role");
                query.AddFields("RoleID", "DisplayName");
                foreach (Record role in query)
                {
                    // Roles with no window options keep an empty workspace list but are still
                    // returned.
                    IRoleWindowOptions roleConfiguration = Meta.Readonly.Get<IRoleWindowOptions>(role.tf["RoleID"].FetchString(), ctx);
                    List<WorkspaceInfo> workspaces = new List<WorkspaceInfo>();
                    if (roleConfiguration != null)
                    {
                        for (int i = 0; i < roleConfiguration.Workspaces.Count; i++)
                        {
                            IWorkspaceConfig tab = roleConfiguration.Workspaces[i];
                            workspaces.Add(new WorkspaceInfo()
                            {
                                index = i,
                                HiddenExpression = tab.HiddenExpression != null ? new DesignerExpressionMetaData(tab.HiddenExpression, ctx) : null,
                                visible = tab.tabVisible,
                                title = tab.tabTitle,
                                type = tab.workspaceType,
                                closable = tab.tabClosable
                            });

                        }

                    }
                    roles.Add(new
                    {
                        id = role.tf["RoleID"].FetchString(),
                        name = role.tf["DisplayName"].FetchString(),
                        workspaces = workspaces
                    });
                }
            }
            return roles;
        }

        /// <summary>
        /// A tab counts as available unless its hidden expression evaluates to true; a tab with no
        /// expression is always available. The result must be a bool, or the cast throws.
        /// </summary>
        static bool IsTabAvailable(IWorkspaceConfig tab, ISessionContext session)
        {
            bool isVisible = true;
            if (tab.HiddenExpression != null)
            {
                isVisible = !(bool)ExpressionEvalContext.GetValue(tab.HiddenExpression, null, null, session);
            }
            return isVisible;
        }

        /// <summary>
        /// Writes the edited title, visibility, closable flag and hidden expression back onto the
        /// tab at workspace.index of the named role, then updates the role's metadata over the same
        /// connection. The tab type is not written.
        /// </summary>
        public static void SaveWorkspaceInfo(WorkspaceInfo workspace, string roleName, ISessionContext ctx)
        {
            using (IConnection conn = new Connection(ctx))
            {
                var roleConfiguration = Meta.Writable.Get<RoleWindowOptions>(roleName, ctx, conn);
                if (roleConfiguration == null)
                {
                    throw new ApplicationException("There is no such workspace.");
                }
                // The index must be inside 0 to Count - 1; otherwise the same error as for a
                // missing role is thrown, before any change is made.
                if (workspace.index < 0 || workspace.index >= roleConfiguration.Workspaces.Count)
                {
                    throw new ApplicationException("There is no such workspace.");
                }
                var tab = roleConfiguration.Workspaces[workspace.index];
                tab.tabTitle = workspace.title;
                tab.tabVisible = workspace.visible;
                tab.tabClosable = workspace.closable;
                tab.HiddenExpression = workspace.HiddenExpression;

                Meta.Writable.Update(roleConfiguration, ctx, conn);

                return;
            }
        }

        #endregion

        #region Change backoffice

        #region Change timelines

        /// <summary>
        /// Deactivates the change type, then the template item whose title equals the type's title.
        /// That item is deactivated only when exactly one matches; none or several leave the
        /// templates alone.
        /// </summary>
        public static ChangeType DeactivateChangeType(string id, ISessionContext sessionContext)
        {
            ChangeType res = ApplicationSetupGenericController.DeactivateListItem<ChangeType>(sessionContext, id);

            List<TypeChangeTemplateItem> svcs = ApplicationSetupGenericController.GetListItems<TypeChangeTemplateItem>(sessionContext, true).Where(it => it.title == res.title).ToList();

            if (svcs.Count == 1)
            {
                ApplicationSetupGenericController.DeactivateListItem<TypeChangeTemplateItem>(sessionContext, svcs[0].id);
            }

            return res;
        }

        /// <summary>
        /// Saves a change type and keeps the template item named after it in step. The old type and
        /// its template are found by the old title before saving, because after a rename the
        /// template can no longer be found by the new title.
        /// </summary>
        public static ChangeType SaveChangeType(ChangeType item, ISessionContext ctx)
        {
            bool isNew = string.IsNullOrEmpty(item.id);
            ChangeType oldType = null;
            TypeChangeTemplateItem quickAction = null;
            if (!isNew)
            {
                // The template is only tracked when exactly one stored type has this id and
                // exactly one template has its title.
                var tmp = ApplicationSetupGenericController.GetListItems<ChangeType>(ctx).Where(it => it.id == item.id).ToList();
                if (tmp.Count == 1)
                {
                    oldType = tmp[0];
                    var tmp1 = ApplicationSetupGenericController.GetListItems<TypeChangeTemplateItem>(ctx).Where(it => it.title == oldType.title).ToList();
                    if (tmp1.Count == 1)
                    {
                        quickAction = tmp1[0];
                    }
                }
            }
            ChangeType res = ApplicationSetupGenericController.SaveListItem<ChangeType>(ctx, item);

            if (oldType != null && quickAction != null)
            {
                // The template is rewritten only when the save changed the selection or the title;
                // an unchanged save leaves it alone.
                if (quickAction.selected != res.selected || quickAction.title != res.title)
                {
                    quickAction.title = res.title;
                    quickAction.selected = res.selected;
                    // The template's stored JSON definition is parsed to a
                    // TemplateItemActionMetaData so its name and field values can be edited.
                    TemplateItemActionMetaData actionDef = QuickActionsController.DeserializeActionType(quickAction.Definition, "TemplateItem") as TemplateItemActionMetaData;
                    actionDef.Name = quickAction.title;
                    foreach (FieldValue fv in actionDef.FieldValues)
                    {
                        // The TypeOfChange field's expression text is set to the new title, and
                        // when its expression tree is a literal, the literal value too, so both
                        // forms of the expression agree.
                        if (fv.FieldName == "TypeOfChange")
                        {
                            fv.ExpressionText = res.title;
                            if (fv.Expression.Tree.Kind == ExpressionMetaData.NodeKind.Literal)
                            {
                                ((ExpressionMetaData.LiteralNode)fv.Expression.Tree).Value = res.title;
                            }
                        }
                    }

                    // The edited definition is serialized back to JSON before the template item is
                    // saved.
                    quickAction.Definition = JsonObject.ObjectToJson(actionDef);
                    ApplicationSetupGenericController.SaveListItem<TypeChangeTemplateItem>(ctx, quickAction);
                }
            }

            return res;
        }

        #endregion

        #region Change CAB employees

        /// <summary>
        /// Removes the link between an employee in the current user table and a CAB in
        /// ContactGroup. Any error from executing the transaction throws before Commit, so the
        /// unlink is not committed.
        /// </summary>
        public static void UnlinkEmployeeFromCAB(string empId, string cabId, ISessionContext sessionContext)
        {
            using (ObjectTransaction t = new ObjectTransaction(sessionContext))
            {
                t.AddUnlink(true, GetUsersTableRef(sessionContext), empId, "ContactGroup#", cabId, "");
                IExecuteAction actionService = new ExecuteAction();
                SaveAndActionResponse response = new SaveAndActionResponse();
                t.Execute(response.errors, actionService, response);

                if (response.errors.HasErrors())
                {
                    throw new Exception("error");
                }
                t.Commit();
            }
        }

        #endregion

        #region Change dashboard
        /// <summary>
        /// Lists the change dashboard parts: those on the current dashboard are selected, and those
        /// stored as state objects by DeactivateChangeDashboardPart are not selected. All of them
        /// are marked standard.
        /// </summary>
        public static object LoadChangeDasboardList(ISessionContext ctx)
        {
            DashboardDefinition def = DashboardController.getDashboard(GetChangeDasboardID(ctx), true, true, true, ctx);
            List<ChangeDashboardPart> parts = new List<ChangeDashboardPart>();
            foreach (DashboardPart dashboardPart in def.Items)
            {
                parts.Add(new ChangeDashboardPart()
                {
                    id = dashboardPart.RecId,
                    parentId = null,
                    selected = true,
                    standard = true,
                    title = dashboardPart.Name
                });
            }
            using (IConnection conn = new DataLayer.Connection(ctx))
            {
                foreach (StateObject state in StateTableHelper.GetObjects(conn, typeof(ChangeDashboardPart).FullName))
                {
                    parts.Add(new ChangeDashboardPart()
                    {
                        id = state.Id,
                        parentId = null,
                        title = state.Title,
                        selected = false,
                        standard = true
                    });
                }
            }
            return parts;
        }
        /// <summary>
        /// Takes a part off the change dashboard and remembers it as a state object so it can be
        /// activated again. Returns null, and saves nothing, when the dashboard has no part with
        /// that id.
        /// </summary>
        public static ChangeDashboardPart DeactivateChangeDashboardPart(string id, ISessionContext ctx)
        {
            using (var conn = new DataLayer.Connection(ctx))
            {
                // Called first so the dashboard's original layout is stored before any change; the
                // layout is always rebuilt from that first stored copy.
                ChangeDashboard initialDashboard = GetInitialChangeDashboard(conn, ctx);

                ChangeDashboardPart itemToDeactivate = null;
                DashboardDefinition def = DashboardController.getDashboard(GetChangeDasboardID(ctx), true, true, true, ctx);
                HashSet<string> idsLeft = new HashSet<string>();
                // Walks backwards so RemoveAt does not shift items not yet visited; every other
                // part's id is collected as still present.
                for (int i = def.Items.Count - 1; i >= 0; i--)
                {
                    if (def.Items[i].RecId == id)
                    {
                        itemToDeactivate = new ChangeDashboardPart()
                        {
                            id = id,
                            parentId = null,
                            selected = false,
                            standard = true,
                            title = def.Items[i].Name,
                            type = def.Items[i].Type
                        };
                        def.Items.RemoveAt(i);
                    }
                    else
                    {
                        idsLeft.Add(def.Items[i].RecId);
                    }
                }

                // The layout is rebuilt from the original markup keeping only the remaining ids,
                // so rows and columns follow the first stored arrangement.
                def.ItemsXML = GetNewItemsXML(initialDashboard.ItemsXML, idsLeft);
                if (itemToDeactivate != null)
                {
                    StateObject state = new StateObject()
                    {
                        Class = typeof(ChangeDashboardPart).FullName,
                        Id = id,
                        ParentId = null,
                        Title = itemToDeactivate.title,
                        IsOutOfBox = true
                    };
                    // The part type is kept so ActivateChangeDashboardPart can rebuild the
                    // DashboardPart.
                    state["type"] = itemToDeactivate.type;
                    StateTableHelper.SaveObject(conn, state);
                    DashboardController.UpdateDashboard(def, ctx.LoginID(), ctx);
                }

                return itemToDeactivate;
            }
        }
        /// <summary>
        /// Puts a stored part back on the change dashboard and deletes its state object. Throws
        /// when no state object exists for the id.
        /// </summary>
        public static ChangeDashboardPart ActivateChangeDashboardPart(string id, ISessionContext ctx)
        {
            using (var conn = new DataLayer.Connection(ctx))
            {
                ChangeDashboard initialDashboard = GetInitialChangeDashboard(conn, ctx);

                StateObject state = StateTableHelper.GetObject(conn, typeof(ChangeDashboardPart).FullName, id);
                if (state == null)
                {
                    throw new ApplicationException("Any dashboard part to activate");
                }
                ChangeDashboardPart part = new ChangeDashboardPart()
                {
                    id = state.Id,
                    title = state.Title,
                    parentId = state.ParentId,
                    standard = true,
                    selected = true,
                    type = state.ContainsKey("type") ? state["type"].ToString() : null
                };
                DashboardDefinition def = DashboardController.getDashboard(GetChangeDasboardID(ctx), true, true, true, ctx);
                HashSet<string> idsLeft = new HashSet<string>();
                // The ids kept are the reactivated part plus all current parts, so in the rebuilt
                // layout it takes back its place from the original markup.
                idsLeft.Add(part.id);
                for (int i = def.Items.Count - 1; i >= 0; i--)
                {
                    idsLeft.Add(def.Items[i].RecId);
                }

                def.ItemsXML = GetNewItemsXML(initialDashboard.ItemsXML, idsLeft);
                // The part is added to the item list with the title and type from its state
                // object.
                def.Items.Add(new DashboardPart(part.id, part.title, part.type, null));
                StateTableHelper.DeleteObject(conn, typeof(ChangeDashboardPart).FullName, part.id);
                DashboardController.UpdateDashboard(def, ctx.LoginID(), ctx);
                return part;
            }
        }
        /// <summary>
        /// Returns the original change dashboard layout. On the first call, with no stored copy
        /// yet, the current dashboard's ItemsXML is saved as the original; later calls return the
        /// first stored state object only.
        /// </summary>
        static ChangeDashboard GetInitialChangeDashboard(DataLayer.IConnection conn, ISessionContext ctx)
        {
            IEnumerable<StateObject> dashboardStates = StateTableHelper.GetObjects(conn, typeof(ChangeDashboard).FullName);
            ChangeDashboard ChangeDashboardDef = null;
            // Count() here is on the state objects; zero means the original layout has not been
            // stored yet.
            if (dashboardStates.Count() == 0)
            {
                string key = GetChangeDasboardID(ctx);
                DashboardDefinition def = DashboardController.getDashboard(key, true, true, true, ctx);

                ChangeDashboardDef = new ChangeDashboard()
                {
                    id = key,
                    ItemsXML = def.ItemsXML,
                    parentId = null,
                    selected = true,
                    standard = true,
                    title = "Change Dashboard"
                };

                StateObject state = new StateObject()
                {
                    Class = typeof(ChangeDashboard).FullName,
                    Id = key,
                    ParentId = null,
                    Title = "Change Dashboard",
                    IsOutOfBox = true
                };
                state["ItemsXML"] = def.ItemsXML;
                StateTableHelper.SaveObject(conn, state);
            }
            else
            {
                foreach (StateObject state in dashboardStates)
                {
                    ChangeDashboardDef = new ChangeDashboard()
                    {
                        id = state.Id,
                        title = state.Title,
                        parentId = state.ParentId,
                        standard = true,
                        selected = true,
                        ItemsXML = state.ContainsKey("ItemsXML") ? state["ItemsXML"].ToString() : null
                    };
                    // Only one original layout is expected, so the loop stops after the first
                    // state object.
                    break;
                }
            }
            return ChangeDashboardDef;
        }
        /// <summary>
        /// Filters a column-layout dashboard's JSON to the given part ids: it removes other items,
        /// gives each remaining item in a row an equal width, and drops rows left empty.
        /// </summary>
        static string GetNewItemsXML(string originalItemsXML, HashSet<string> idsLeft)
        {
            var dict = JsonObject.JsonToDictionary(originalItemsXML);
            var layout = dict["Layout"] as Dictionary<string, object>;

            // Only ExtColumnLayout markup is understood; any other layout type throws before
            // anything is changed.
            if (!layout.ContainsKey("__type") || layout["__type"].ToString() != "SaaS.WebUI.Dashboard.Definition.ExtColumnLayout")
            {
                throw new ApplicationException("Unable ro recognise dasboard markup. Unknown layout");
            }
            List<object> rows = layout["rows"] as List<object>;
            // Rows and items are walked backwards so RemoveAt does not skip entries.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                List<object> items = (rows[i] as Dictionary<string, object>)["items"] as List<object>;
                for (int j = items.Count - 1; j >= 0; j--)
                {
                    Dictionary<string, object> item = items[j] as Dictionary<string, object>;
                    if (!idsLeft.Contains(item["id"].ToString()))
                    {
                        items.RemoveAt(j);
                    }
                }
                if (items.Count > 0)
                {
                    // The width is a fraction rounded to two decimals; for example, 3 items give
                    // Round(33.33) = 33, so 0.33 each, and 2 items give 0.5 each.
                    double width = ((int)Math.Round(100.0 / items.Count)) / 100.0;
                    for (int j = 0; j < items.Count; j++)
                    {
                        (items[j] as Dictionary<string, object>)["columnWidth"] = width;
                    }
                }
                else
                {
                    rows.RemoveAt(i);
                }
            }

            return JsonObject.DictionaryToJson(dict);
        }
        #endregion
        #region Change enabling
        /// <summary>
        /// Sets or clears the change control flag on the table's metadata and writes it back.
        /// </summary>
        public static void SetChangeControlForTable(string tableRef, bool changeControl, ISessionContext sessionContext)
        {
            TableMetaData tmd = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
            tmd.IsInChangeControl = changeControl;
            Meta.Writable.Update(tmd, sessionContext);
        }
        #endregion
        #endregion

        #region Request offerings

        /// <summary>
        /// Groups request offerings under their top-level categories. Each related category of an
        /// offering is walked up to its root, and the offering is added to that root at most once,
        /// even when it sits in several subcategories of the same root.
        /// </summary>
        public static object LoadRequestOfferingsByCategory(ISessionContext ctx)
        {
            List<RequestOfferingWithCategories> offerings = LoadRequestOfferingsList(ctx);
            Dictionary<string, scServiceReqCategory> parentCategories;
            List<scServiceReqCategory> categories = ServiceReqCategoryController.GetCategories(ctx, null, out parentCategories);
            List<RequestCategoryWithOfferings> res = new List<RequestCategoryWithOfferings>();
            Dictionary<string, RequestCategoryWithOfferings> dict = new Dictionary<string, RequestCategoryWithOfferings>();
            foreach (scServiceReqCategory cat in categories)
            {
                RequestCategoryWithOfferings category = new RequestCategoryWithOfferings()
                {
                    RecId = cat.strRecId,
                    title = cat.strName,
                    Description = cat.strDescription,
                    IconName = cat.strIcon
                };
                // dict.Add throws if two categories share a RecId.
                dict.Add(category.RecId, category);
                res.Add(category);
            }

            foreach (RequestOfferingWithCategories offering in offerings)
            {
                HashSet<string> foundCats = new HashSet<string>();
                foreach (RequestCategoryBase category in offering.RelatedCategories)
                {
                    string upperCat = category.RecId;
                    // parentCategories is followed while the current id has an entry; for example,
                    // a chain Sub -> Mid -> Top ends at Top once Top has no entry.
                    while (parentCategories.ContainsKey(upperCat))
                        upperCat = parentCategories[upperCat].strRecId;
                    // Roots not in the returned category list, and empty ids, are skipped.
                    if (!string.IsNullOrEmpty(upperCat) && !foundCats.Contains(upperCat) && dict.ContainsKey(upperCat))
                    {
                        RequestCategoryWithOfferings ccat = dict[upperCat];
                        if (ccat != null)
                            ccat.RelatedOfferings.Add(offering);
                        foundCats.Add(upperCat);
                    }
                }
            }

            return res;

        }
        /// <summary>
        /// Loads the offering's publication draft, sets its status, creates an org unit
        /// subscription for each given id, then updates the publication. Messages from the update
        /// are raised as UserInterfaceException.
        /// </summary>
        static void ChangePublication(ISessionContext ctx, string offeringId, string newStatus, List<string> orgUnitIds, bool autoSubscribe)
        {
            // The publication controllers take an ASP.NET Core HttpContext, so the current
            // System.Web context is converted first.
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            using (Connection conn = new Connection(ctx))
            {
                HEAT.ServiceCatalog.Models.scServiceReqDraft draft = DraftController.GetPublicationDraft(ctx, httpContext, offeringId, new LocalizationBaseController(), () => new ExecuteAction());
                draft.strStatus = newStatus;
                foreach (string orgUnitId in orgUnitIds)
                    ServiceReqSubscriptionController.CreateSubscription(new HEAT.ServiceCatalog.Models.ServiceReqTemplate.scServiceReqTemplate { strRecId = offeringId }, new Dictionary<string, object> { { "OrgUnitLink_RecID", orgUnitId } },
                        HEAT.ServiceCatalog.Models.Subscription.SubscriptionType.OrgUnit, ctx, () => new ExecuteAction());
                ServicePublicationController.UpdatePublication(ctx, httpContext, draft, false, false, null, autoSubscribe, new LocalizationBaseController(), () => new ExecuteAction(),
                    null, null, message => throw new SaaS.WebUI.Exceptions.UserInterfaceException(message));
            }
        }
        /// <summary>
        /// Moves the offering back to "Design" with no subscriptions and no auto-subscribe.
        /// </summary>
        public static void DeactivateRequestOffering(ISessionContext ctx, string offeringId)
        {
            ChangePublication(ctx, offeringId, "Design", new List<string>(), false);
        }
        /// <summary>
        /// Publishes the offering without creating subscriptions.
        /// </summary>
        public static void ActivateRequestOffering(ISessionContext ctx, string offeringId)
        {
            ChangePublication(ctx, offeringId, "Published", new List<string>(), false);
        }

        /// <summary>
        /// Publishes with automatic subscription, first creating a subscription for each org unit
        /// in the list.
        /// </summary>
        public static void ActivateRequestOfferingAndSubscribe(ISessionContext ctx, string offeringId, List<string> orgUnitIds)
        {
            ChangePublication(ctx, offeringId, "Published (Automatic)", orgUnitIds, true);
        }

        /// <summary>
        /// Returns the ids of org units already subscribed to the offering together with the full
        /// org unit tree, so the UI can mark existing subscriptions in the tree.
        /// </summary>
        public static object GetOrgUnitsAndExistingSubscriptions(ISessionContext ctx, string offeringId)
        {
            using (IConnection conn = new Connection(ctx))
            {
                List<string> orgUnitIdsSubscribedTo = ServiceReqSubscriptionController.GetOrgUnitsTemplateSubscribedTo(offeringId, HEAT.ServiceCatalog.Models.Subscription.SubscriptionType.OrgUnit, conn);
                // List all locations
                List<OrgUnit> roots = OrganizationalUnitController.GetFullOrgUnitsTree(ctx);

                return new
                {
                    subscrOrgUnits = orgUnitIdsSubscribedTo,
                    tree = roots
                };
            }
        }

        #endregion

        #region Branding

        /// <summary>
        /// Returns the selected flag of the first service with the given id; null or empty ids, and
        /// ids with no match, give false.
        /// </summary>
        private static bool IsServiceProvided(List<ServiceProvided> servicesProvided, string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            foreach (ServiceProvided service in servicesProvided.Where(service => service.id == id))
            {
                return service.selected;
            }
            return false;
        }

        #region AdminUI UX

        /// <summary>
        /// Loads the SelfService role's workspace tabs, each indexed by position as
        /// SaveWorkspaceInfo expects, together with its branding logo image.
        /// </summary>
        public static object LoadBranding(ISessionContext ctx)
        {
            using (IConnection conn = new Connection(ctx))
            {
                List<object> workspaces = new List<object>();
                var roleConfiguration = Meta.Readonly.Get<IRoleWindowOptions>("SelfService", ctx, conn);
                if (roleConfiguration != null)
                {
                    int i = 0;
                    foreach (WorkspaceConfig tab in roleConfiguration.Workspaces)
                    {
                        workspaces.Add(new WorkspaceInfo()
                        {
                            index = i,
                            HiddenExpression = tab.HiddenExpression != null ? new DesignerExpressionMetaData(tab.HiddenExpression, ctx) : null,
                            visible = tab.tabVisible,
                            title = tab.tabTitle,
                            type = tab.workspaceType,
                            closable = tab.tabClosable
                        });
                        i++;
                    }
                }
                AppDesignRoleController br = new AppDesignRoleController();
                var res = br.GetEditorRoleData("SelfService", ctx, conn);
                return new
                {
                    workspaces = workspaces,
                    logo = res.BrandingOptions.LogoImage
                };

            }
        }

        /// <summary>
        /// Sets the SelfService logo. When the role still uses the "Default" branding id, it first
        /// gets new empty branding options under a new id, so the logo is stored in branding of its
        /// own rather than under "Default".
        /// </summary>
        public static void SaveSelfServiceLogo(string logoImage, ISessionContext ctx)
        {
            AppDesignRoleController br = new AppDesignRoleController();
            RoleData role = br.GetRoleWritable("SelfService", ctx);

            if (role.WindowOptions.BrandingID == "Default")
            {
                role.BrandingOptions = br.GetEmptyBrandingOptions(null, null, null, ctx);
                role.BrandingOptions.BrandingID = ODB.NewGuid(ctx.ApplicationID());
                // The window options must point to the new branding id too, or the role would
                // still use "Default".
                role.WindowOptions.BrandingID = role.BrandingOptions.BrandingID;
            }

            role.BrandingOptions.LogoImage = logoImage;
            br.UpdateRole(role, ctx);

        }

        #endregion

        #endregion

        #region Remove and revoke users
        /// <summary>
        /// Deletes the user record from the current user table inside an scObjectTransaction on its
        /// own connection; execution errors are thrown with their message text.
        /// </summary>
        public static void RemoveUser(string recid, ISessionContext ctx)
        {
            using (IConnection conn = new DataLayer.Connection(ctx))
            {
                using (scObjectTransaction t = new scObjectTransaction(ctx, conn))
                {
                    SaveAndActionResponse response = new SaveAndActionResponse() { status = "OK" };
                    t.AddDelete(GetUsersTableRef(ctx), recid);
                    t.Execute(response.errors, new ExecuteAction(), response);
                    if (response.errors.HasErrors())
                    {
                        throw new Exception(response.errors.GetMessageText());
                    }
                }
            }
        }
        /// <summary>
        /// Removes the link between a user and a role. Both records are associated with the
        /// transaction by table before the unlink, and execution errors are thrown with their
        /// message text.
        /// </summary>
        public static void RevokeUser(string recidUser, string recidRole, ISessionContext ctx)
        {
            using (IConnection conn = new DataLayer.Connection(ctx))
            {
                using (scObjectTransaction t = new scObjectTransaction(ctx, conn))
                {
                    SaveAndActionResponse response = new SaveAndActionResponse() { status = "OK" };

                    t.Associate(recidRole, "Frs_def_role#");
                    t.Associate(recidUser, GetUsersTableRef(ctx));
                    t.Unlink(recidUser, recidRole);
                    t.Execute(response.errors, new ExecuteAction(), response);

                    if (response.errors.HasErrors())
                    {
                        throw new Exception(response.errors.GetMessageText());
                    }
                }
            }
        }

        #endregion
        /// <summary>
        /// Returns every team as [RecId, Team name] pairs, ordered by team name.
        /// </summary>
        public static List<string[]> GetTeams(ISessionContext ctx)
        {
            using (IConnection conn = new DataLayer.Connection(ctx))
            {
                Query q = new Query();
                q.AddTable(new Query.Table(TableConstants.Team.TableName, null, null, null, null));
                q.AddFields(TableConstants.BusinessObject.RecId, TableConstants.Team.Team);
                q.AddOrderBy(r => r[TableConstants.Team.Team]);
                q.Connection = conn;
                List<string[]> teams = new List<string[]>();
                foreach (var row in q)
                {
                    teams.Add(new string[] {
                        (string)row[TableConstants.BusinessObject.RecId],
                        (string)row[TableConstants.Team.Team]
                    });
                }

                return teams;
            }
        }

        #region Helpers
        /// <summary>
        /// The table that holds the current user's records, taken from the cached user info for the
        /// session.
        /// </summary>
        private static string GetUsersTableRef(ISessionContext sessionContext)
        {
            return DataLayer.Security.SaaS.AuthorizationSaaS.CachedUserInfo.GetCurrentUserTable(sessionContext).TableRef;
        }


        /// <summary>
        /// Gets the ChangeManagement dashboard id and drops its first character; a null or empty id
        /// is returned unchanged.
        /// </summary>
        private static string GetChangeDasboardID(ISessionContext ctx)
        {
            string tppId = DashboardController.getObjectId("ChangeManagement", ctx);
            if (!string.IsNullOrEmpty(tppId))
                tppId = tppId.Substring(1);
            return tppId;
        }

        #endregion
    }
}
