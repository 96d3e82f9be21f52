/*
 * Exposes quick-action administration as script-callable web methods, each of which hands its work
 * to QuickActionsController, ActionController, SearchController or LocalizationController with the
 * caller's SessionContext. Mutating methods share one shape: call SessionAssert(500) and, for
 * most, ChangeLogger.SetTxIdInSessionContext. Then they load the stored action, check permissions,
 * write, and wrap the outcome in a GenericResult. The result code is 0 on success, -2 when a
 * permission check refuses, and -1 when an exception is caught. Read-only methods return
 * controller data directly after the session assert. The two WSDL methods screen the target URL
 * before asserting the session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using SaaS.WebUI.Action;
using SaaS.WebUI.Services;
using DataLayer;
using static DataLayer.ExpressionFunction;
using HEAT.ObjectMatching.Controllers;
using MetaDataDefinition.Revisions.R1;
using System.Web.Services.Protocols;
using SaaS.WebUI.QuickActions;
using System.Configuration;
using System.Net;
using DataLayer.Security;
using MetaDataDefinition;
using HEAT.ServiceHelpers.WebService;

namespace SaaS.WebUI.Services
{

    /// <summary>
    /// Script-callable service class whose Currency type is also generated for client script.
    /// Results and errors travel back as GenericResult or ErrorResult objects rather than as
    /// faults, except in the WSDL and lookup methods, which let exceptions escape.
    /// </summary>
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService, GenerateScriptType(typeof(Currency))]
    public class Action : AdminUiWebService
    {
        /// <summary>
        /// Builds the service around a supplied ASP.NET Core HttpContext, which the base class
        /// receives unchanged.
        /// </summary>
        public Action(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        public Action() : base()
        {
        }

        private const string VALIDATION_LIST_TABLE_NAME = "uf_def_validation_lists";
        /// <summary>
        /// Read once per process from appSettings. A missing key yields false, because
        /// Convert.ToBoolean(null) returns false. A value that is not "true" or "false" throws
        /// inside the type initializer, which makes the class unusable.
        /// </summary>
        private static bool EnableInternalIP = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableInternalIP"]);


        [WebMethod(Description = "Updates already existent shortcut")]
        public GenericResult UpdateAction(string json)
        {
            // Asserts the session before anything else, so an invalid session never reaches
            // deserialization or the permission checks.
            SessionAssert(500);
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            try
            {
                // The wrapper carries the action config plus any translations the client sent.
                // Those translations are later saved and used for the localized reply.
                QuickActionsController.ConfigWrapper action = QuickActionsController.DeserializeAction(json, null, SessionContext);
                QuickActionMetaData actConfig = action.config;

                // Overwrites any LastModified value supplied in the JSON before the config is
                // passed to UpdateQuickAction.
                actConfig.LastModified = DateTime.MinValue;

                // Loads the persisted copy so that the modify check below uses the stored OwnerId,
                // not whatever owner the JSON claims.
                QuickActionMetaData storedAct = QuickActionsController.GetActionDefinition(actConfig.Id.ToString(), SessionContext);

                if (!ActionController.CheckActionModifyPermissions(storedAct.OwnerId, SessionContext, SecurityRight.Modify))
                    return new ErrorResult { Code = -2, Data = new object[0], ErrorMessage = S._S("You are not allowed to perform this operation.") };

                // The publish check uses the new RoleScopes from the request, so a user may edit
                // an action but still be refused for widening its audience.
                if (!ActionController.CheckActionPublishPermissions(actConfig.RoleScopes, SessionContext))
                    return new ErrorResult { Code = -2, Data = new object[0], ErrorMessage = S._S("You are not allowed to publish to selected roles.") };

                // Builds the translation set for the group name from the localization table for
                // Frs_def_quick_actions.GroupName. It is appended last, so during the reply loop
                // it wins over any GroupName translation the client supplied.
                FieldTranslation groupNameTranslation = LocalizationController.GetTranslationsForString(actConfig.GroupName, "Frs_def_quick_actions", "GroupName", SessionContext);
                action.translations.Add(groupNameTranslation);

                // The update runs before the translations are saved; if the update throws, no
                // translations are written.
                QuickActionsController.UpdateQuickAction(actConfig, null, SessionContext);
                QuickActionsController.SaveTranslations(actConfig.Id.ToString(), action.translations, SessionContext);

                // Defaults are the raw config values, used when no translation matches the
                // session's language pack.
                string localizedValueName = actConfig.Name;
                string localizedValueGroupName = actConfig.GroupName;
                // Scans the translations in list order, so a later entry for the same field
                // overrides an earlier one. Example: with a Name entry holding en-US "Reset" and
                // de-DE "Zurücksetzen", and the session language "de-DE", the reply carries
                // "Zurücksetzen".
                foreach (var fieldTranslate in action.translations)
                {
                    // Skips empty translation lists; Find on an empty list would return null
                    // anyway, so this only avoids a needless scan.
                    if (fieldTranslate.Translations.Count >= 1)
                    {
                        var translation = fieldTranslate.Translations.Find(r => r.Culture == SessionContext.LanguagePack());
                        if (translation != null)
                        {
                            if (fieldTranslate.FieldName == "Name")
                            {
                                localizedValueName = translation.Value.ToString();
                            }
                            if (fieldTranslate.FieldName == "GroupName")
                            {
                                localizedValueGroupName = translation.Value.ToString();
                            }
                        }
                    }
                }

                // The reply is, in order: id, localized name, localized group name, owner.
                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { actConfig.Id, localizedValueName, localizedValueGroupName, actConfig.OwnerId }
                };
            }
            catch (Exception ex)
            {
                // The stack trace is returned only when there is a current Context and debugging
                // is enabled. Otherwise Data is empty and only the message is sent.
                return new ErrorResult
                {
                    Code = -1,
                    Data = (Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[0],
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(Description = "Updates action group")]
        public GenericResult ChangeActionGroup(string Id, string groupName)
        {
            SessionAssert(500);
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            try
            {
                // Both permission checks run against the stored action, so only the group name
                // changes hands here. The owner and scopes keep their persisted values.
                QuickActionMetaData act = QuickActionsController.GetActionDefinition(Id, SessionContext);

                if (!ActionController.CheckActionModifyPermissions(act.OwnerId, SessionContext, SecurityRight.Modify))
                    return new ErrorResult { Code = -2, Data = new object[0], ErrorMessage = S._S("You are not allowed to perform this operation.") };
                if (!ActionController.CheckActionPublishPermissions(act.RoleScopes, SessionContext))
                    return new ErrorResult { Code = -2, Data = new object[0], ErrorMessage = S._S("You are not allowed to publish to selected roles.") };

                // Update group name
                act.GroupName = groupName;
                // Writes the whole stored definition back with only GroupName replaced.
                QuickActionsController.UpdateQuickAction(act, null, SessionContext);

                // Unlike UpdateAction, the name and group name here are returned as stored,
                // without looking up a translation.
                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { act.Id, act.Name, act.GroupName, act.OwnerId }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = (Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[0],
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(Description = "Saves new action")]
        public GenericResult AddAction(string json)
        {
            SessionAssert(500);
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            try
            {
                // The same deserialization as UpdateAction, but any owner in the JSON is discarded
                // on the next line.
                QuickActionsController.ConfigWrapper action = QuickActionsController.DeserializeAction(json, null, SessionContext);
                QuickActionMetaData actConfig = action.config;

                // Forces the new action to belong to the calling user. The Create right is
                // therefore checked against the caller as owner.
                actConfig.OwnerId = AppUser;

                if (!ActionController.CheckActionModifyPermissions(actConfig.OwnerId, SessionContext, SecurityRight.Create))
                    return new ErrorResult { Code = -2, Data = new object[0], ErrorMessage = S._S("You are not allowed to perform this operation.") };

                // Creates the action before saving translations, because the translations are
                // keyed by actConfig.Id as it stands after creation.
                QuickActionsController.CreateQuickAction(actConfig, null, SessionContext);

                // The group-name translations are appended after creation, mirroring UpdateAction,
                // so they take precedence over client-supplied GroupName entries in the reply.
                FieldTranslation groupNameTranslation = LocalizationController.GetTranslationsForString(actConfig.GroupName, "Frs_def_quick_actions", "GroupName", SessionContext);
                action.translations.Add(groupNameTranslation);

                QuickActionsController.SaveTranslations(actConfig.Id.ToString(), action.translations, SessionContext);

                string localizedValueName = actConfig.Name;
                string localizedValueGroupName = actConfig.GroupName;
                // Same localization pass as UpdateAction: the last matching entry for Name or
                // GroupName in the session's language pack replaces the raw value.
                foreach (var fieldTranslate in action.translations)
                {
                    if (fieldTranslate.Translations.Count >= 1)
                    {
                        var translation = fieldTranslate.Translations.Find(r => r.Culture == SessionContext.LanguagePack());
                        if (translation != null)
                        {
                            if (fieldTranslate.FieldName == "Name")
                            {
                                localizedValueName = translation.Value.ToString();
                            }
                            if (fieldTranslate.FieldName == "GroupName")
                            {
                                localizedValueGroupName = translation.Value.ToString();
                            }
                        }
                    }
                }

                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { actConfig.Id, localizedValueName, localizedValueGroupName, actConfig.OwnerId }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = (Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[0],
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(Description = "Delete existent action")]
        public GenericResult DeleteAction(string Id)
        {
            SessionAssert(500);
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            try
            {
                // Loads the action only to learn its owner for the Delete-right check. An unknown
                // id that makes this call throw ends in the -1 error result.
                QuickActionMetaData act = QuickActionsController.GetActionDefinition(Id, SessionContext);

                if (!ActionController.CheckActionModifyPermissions(act.OwnerId, SessionContext, SecurityRight.Delete))
                    return new ErrorResult { Code = -2, Data = new object[0], ErrorMessage = S._S("You are not allowed to perform this operation.") };

                // On success the reply echoes the requested id, not a value read back from
                // storage.
                QuickActionsController.DeleteAction(Id, this.SessionContext);
                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { Id }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = (Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[0],
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(Description = "Get action definition by id")]
        public object GetActionDefinition(string ActionId)
        {
            SessionAssert(500);
            // Returns the controller's definition object as is; there is no permission check
            // beyond the session assert.
            return QuickActionsController.GetActionDefinition(ActionId, SessionContext);
        }

        [WebMethod(Description = "Get action definition by id")]
        public object GetActionTransDefinition(string ActionId)
        {
            SessionAssert(500);
            // Same lookup by id as GetActionDefinition, but goes through the controller's
            // translation-aware variant.
            return QuickActionsController.GetActionTransDefinition(ActionId, this.SessionContext);
        }

        [WebMethod]
        public List<object[]> GetWorkflowsForExecuteQuickAction(string tableRef)
        {
            SessionAssert(500);
            return QuickActionsController.GetWorkflowsForExecuteQuickAction(tableRef, this.SessionContext);
        }

        [WebMethod(Description = "Return executable workspace action groups with nested actions")]
        public List<ActionListItem> GetGroupsList(string sTableRef, string showmode)
        {
            SessionAssert(500);
            // Lists the groups for the current user with both trailing flags false.
            // GetGroupsListForEdit passes true for both.
            return QuickActionsController.GetQuickActionsList(sTableRef, showmode, AppUser, false, false, this.SessionContext);
        }

        [WebMethod(Description = "Return editable workspace action groups with nested actions")]
        public List<ActionListItem> GetGroupsListForEdit(string sTableRef, string showmode)
        {
            SessionAssert(500);
            // Decides whose actions the edit list is scoped to. A user who may publish actions to
            // their current role passes AppUser, and any other user passes null.
            bool canModifyAllActions = DataLayer.Security.Authorization.CanPublishActionsTo(SessionContext.CurrentRole(), this.SessionContext);
            return QuickActionsController.GetQuickActionsList(sTableRef, showmode, canModifyAllActions ? AppUser : null, true, true, this.SessionContext);
        }

        [WebMethod(Description = "Similar to the GetGroupsListForEdit but returns only actions that can be used in the Social Share button definition")]
        public List<ActionListItem> GetSocialListForEdit(string sTableRef, string showmode)
        {
            SessionAssert(500);
            bool canModifyAllActions = DataLayer.Security.Authorization.CanPublishActionsTo(SessionContext.CurrentRole(), this.SessionContext);
            // Same owner choice as GetGroupsListForEdit, but asks the controller for the
            // social-share subset.
            return QuickActionsController.GetSocialQuickActionsList(sTableRef, showmode, canModifyAllActions ? AppUser : null, true, true, this.SessionContext);
        }

        [WebMethod]
        public List<object[]> GetActionScopes()
        {
            SessionAssert(500);
            // Flattens each publish scope for quick actions into a three-element array: id, role,
            // enabled.
            return ActionController.GetActionScopes("Publish.QuickAction", SessionContext).Select(r => new object[] { r.id, r.role, r.enabled }).ToList();
        }

        [WebMethod(Description = "Return workspace action groups with nested actions")]
        public List<ToolbarItem> GetToolbar(string sTableRef, string scope)
        {
            SessionAssert(500);
            // The toolbar is resolved for the calling user and the requested scope string.
            return ActionController.GetToolbarItems(sTableRef, AppUser, scope, this.SessionContext);
        }

        [WebMethod(Description = "Update existent group name")]
        public GenericResult DeleteGroup(string groupName)
        {
            SessionAssert(500);

            try
            {
                // Only the session assert precedes the delete; no action-level permission check
                // runs here. On success the reply echoes the group name.
                ActionController.DeleteGroup(groupName, SessionContext);
                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { groupName }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = (Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[0],
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(Description = "")]
        public GenericResult UpdateToolbarDefinition(string ObjectId, string ownerId, string scope, List<ToolbarItem> data)
        {
            SessionAssert(500);

            try
            {
                // Update toolbar definition
                ActionController.UpdateToolbarDefinition(ObjectId, ownerId, scope, data, SessionContext);
                return new GenericResult
                {
                    Code = 0,
                    Data = new object[0]
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = (Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[0],
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(Description = "")]
        public List<Array> GetChildObjects(string sTableRef)
        {
            SessionAssert(500);
            return ActionController.GetChildObjects(sTableRef, this.SessionContext);
        }

        [WebMethod(Description = "Gets all business objects")]
        public List<System.Collections.Generic.List<object>> GetAllObjects()
        {
            SessionAssert(500);
            return ActionController.GetAllObjects(SessionContext);
        }

        [WebMethod(Description = "Retrieve Child Object for UC/OLA")]
        public List<Array> GetOLAChildObjects(string sTableRef)
        {
            SessionAssert(500);
            // Calls the same controller method as GetBusinessObjects, but with a table reference,
            // so the result is narrowed to that object.
            return ActionController.GetBusinessObjects(this.SessionContext, sTableRef);
        }

        [WebMethod(Description = "Retrieve Task Catalog Item values for UC/OLA")]
        public List<Array> GetOLACatalogValues(string catalogId)
        {
            SessionAssert(500);
            return ActionController.GetOLACatalogValues(catalogId, this.SessionContext);
        }

        [WebMethod(Description = "")]
        public List<Array> GetBusinessObjects()
        {
            SessionAssert(500);
            return ActionController.GetBusinessObjects(this.SessionContext);
        }

        [WebMethod(Description = "")]
        public List<Array> GetObjectEditableFields(string sTableRef)
        {
            SessionAssert(500);
            return ActionController.GetObjectEditableFields(sTableRef, this.SessionContext);
        }

        [WebMethod(Description = "")]
        public Dictionary<string, List<WSParameterValue>> ValidateWSParameters(string sTableRef, List<WSParameterValue> inputParams, List<WSParameterValue> outputParams)
        {
            SessionAssert(500);
            return ActionController.ValidateWSParameters(sTableRef, inputParams, outputParams, this.SessionContext);
        }

        [WebMethod(Description = "")]
        public Dictionary<string, object> ParseExpressions(string sTableRef, string sOtherTableRef, Dictionary<string, object> values)
        {
            SessionAssert(500);
            return ActionController.ParseExpressions(sTableRef, sOtherTableRef, values, this.SessionContext);
        }

        [WebMethod(Description = "")]
        public Dictionary<string, object> ParseEmailExpressions(string sTableRef, string sOtherTableRef, Dictionary<string, object> values)
        {
            SessionAssert(500);
            return ActionController.ParseEmailExpressions(sTableRef, sOtherTableRef, values, this.SessionContext);
        }

        [WebMethod(Description = "")]
        public Dictionary<string, object> ParseUserFieldExpression(string sTableRef, string sOtherTableRef, Dictionary<string, object> values)
        {
            SessionAssert(500);
            // Evaluates the values through the controller's mobile address-book expression parser,
            // the same pattern as the two parse methods above.
            return ActionController.ParseMobileAddressBookExpression(sTableRef, sOtherTableRef, values, this.SessionContext);
        }

        [WebMethod(Description = "")]
        public List<Array> GetAttachmentObjects(string sTableRef)
        {
            SessionAssert(500);
            // Requests attachment objects with an empty string and zero as the second and third
            // arguments.
            return QuickActionsController.GetAttachmentObjects(sTableRef, string.Empty, 0, this.SessionContext);
        }

        [WebMethod(Description = "Return workspace actions ")]
        public List<ActionListItem> GetActionsList(string sTableRef)
        {
            SessionAssert(500);
            // Both trailing flags are false, the same choice GetGroupsList makes.
            return ActionController.GetActionsList(sTableRef, AppUser, this.SessionContext, false, false);
        }

        [WebMethod(Description = "Return workspace actions ")]
        public object GetQuickActionsList(string sTableRef)
        {
            SessionAssert(500);
            // Each row from the controller is positional: index 0 is the id and index 1 is the
            // name. Only those two are exposed, as {id, name} objects.
            return QuickActionsController.GetObjectQuickActions(sTableRef, AppUser, this.SessionContext).Select(qa => new { id = qa[0], name = qa[1] }).ToArray();
        }

        [WebMethod(Description = "Return actions for toolbar")]
        public object GetQuickActionsListForToolbar(string sTableRef)
        {
            SessionAssert(500);
            // Same projection as GetQuickActionsList, but with the extra false, true flags passed
            // for the toolbar variant.
            return QuickActionsController.GetObjectQuickActions(sTableRef, AppUser, this.SessionContext, false, true).Select(qa => new { id = qa[0], name = qa[1] }).ToArray();
        }

        [WebMethod(Description = "Return workspace actions for mobile")]
        public object GetQuickActionsListForMobile(string sTableRef)
        {
            SessionAssert(500);
            // Action types whose rows are dropped for mobile clients.
            var notSupportedQATypes = new string[] { "ExportToExcelGrid", "TemplateItem", "UIAction", "RunReport" };
            // Index 2 of each row is the action type. The match ignores case, so "runreport" is
            // filtered just like "RunReport".
            return QuickActionsController.GetObjectQuickActions(sTableRef, AppUser, this.SessionContext)
                .Where(qa => !notSupportedQATypes.Contains(qa[2].ToString(), StringComparer.InvariantCultureIgnoreCase))
                .Select(qa => new { id = qa[0], name = qa[1] }).ToArray();
        }

        [WebMethod(Description = "Return actions groups")]
        public string[] GetActionsGroups(string sTableRef)
        {
            SessionAssert(500);
            // Keeps only the first column of each category row, giving a plain array of group
            // names.
            return QuickActionsController.GetQuickActionCategories(sTableRef, this.SessionContext).Select(s => s[0]).ToArray();
        }

        [WebMethod(Description = "Return workspace actions ")]
        public List<string[]> GetFilteredActionsList(string sTableRef, string Name)
        {
            SessionAssert(500);

            // Uses the overload without the extra flags, then filters in memory.
            List<ActionListItem> ObjActions = ActionController.GetActionsList(sTableRef, AppUser, this.SessionContext);
            List<string[]> filteredActions = new List<string[]>();
            foreach (ActionListItem a in ObjActions)
            {
                // A case-insensitive prefix match. An empty or null Name returns every action.
                // Example: Name "res" keeps "Reset Password" but not "Password Reset".
                if (string.IsNullOrEmpty(Name) || a.Name.ToLower().StartsWith(Name.ToLower()))
                {
                    // Each match becomes a two-element array of the action id as text and the
                    // name.
                    filteredActions.Add(new string[] { a.ActionId.ToString(), a.Name });
                }
            }

            return filteredActions;
        }

        [WebMethod(Description = "Return object actions selected by type ")]
        public List<ActionListItem> GetTypeActionsList(string sTableRef, string _ActionType)
        {
            SessionAssert(500);
            return ActionController.GetActionsListByType(sTableRef, AppUser, _ActionType, this.SessionContext);
        }

        [WebMethod(Description = "Return list of valid email addresses")]
        public List<Array> GetValidEmails(string FieldValue)
        {
            SessionAssert(500);
            return ActionController.GetValidEmails(FieldValue, this.SessionContext);
        }

        [WebMethod(Description = "Returns parsed WSDL")]
        public List<Array> ParseWSDL(string wsdl)
        {
            // Config-service URLs are rejected first, regardless of the EnableInternalIP setting.
            if (SSRFHelper.IsConfigURL(wsdl))
            {
                throw new WebException("Config service url is not accessible");
            }

            if (!EnableInternalIP)
            {
                // Only a string that is not already an absolute URL is rewritten. Static
                // expressions are resolved first, then the tenant host is applied, but only when
                // tenant ids are not required in URLs.
                if (!Uri.IsWellFormedUriString(wsdl, UriKind.Absolute))
                {
                    wsdl = WebServiceHelper.ResolveStaticExpression(wsdl, SessionContext);
                    if (!GlobalSettings.RequireTenantIdInURL)
                    {
                        wsdl = WebServiceHelper.ProcessTenantHost(wsdl, SessionContext);
                    }
                }
                // Built from the possibly rewritten string. If the result is still not absolute,
                // the Uri constructor throws before any request is made.
                Uri webServiceUrl = new Uri(wsdl);
                // The check uses Authority, which is the host plus any non-default port. When
                // EnableInternalIP is true, this block is skipped and the string is passed on
                // exactly as received.
                if (SSRFHelper.IsInternalIP(webServiceUrl.Authority))
                {
                    throw new Exception("Internal IP is not accessible");
                }
            }
            // The session is asserted only after the URL checks, so a rejected URL throws before
            // the session is examined.
            SessionAssert(500);
            return ActionController.ParseWSDL(wsdl, this.SessionContext);
        }

        [WebMethod(Description = "Returns parsed WSDL use basic authentication")]
        public List<Array> ParseWSDLUseBasicAuth(string wsdl, string name, string password, string domainName)
        {
            // Performs the same URL screening as ParseWSDL. The two must stay in step, because
            // both pass the resulting URL to the controller for fetching.
            if (SSRFHelper.IsConfigURL(wsdl))
            {
                throw new WebException("Config service url is not accessible");
            }

            if (!EnableInternalIP)
            {
                if (!Uri.IsWellFormedUriString(wsdl, UriKind.Absolute))
                {
                    wsdl = WebServiceHelper.ResolveStaticExpression(wsdl, SessionContext);
                    if (!GlobalSettings.RequireTenantIdInURL)
                    {
                        wsdl = WebServiceHelper.ProcessTenantHost(wsdl, SessionContext);
                    }
                }
                Uri webServiceUrl = new Uri(wsdl);
                if (SSRFHelper.IsInternalIP(webServiceUrl.Authority))
                {
                    throw new Exception("Internal IP is not accessible");
                }
            }
            SessionAssert(500);
            // The credentials are passed through unchanged to the controller; only the URL is
            // screened here.
            return ActionController.ParseWSDLUseBasicAuth(wsdl, name, password, domainName, this.SessionContext);
        }

        [WebMethod(Description = "Return workspace actions ")]
        public string CreateTemplateActionFromObject(string sTableRef, string objectId)
        {
            SessionAssert(500);
            // Sets the transaction id before the template is created, as the other mutating
            // methods do. The current user is passed as the creator.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return QuickActionsController.CreateTemplateActionFromObject(sTableRef, objectId, AppUser, this.SessionContext);
        }

        [WebMethod(Description = "Validates Report Parameters mappings")]
        public List<RptParameterValue> ValidateReportParameters(string sTableRef, List<RptParameterValue> inputParams, bool canRunForGroup)
        {
            SessionAssert(500);
            // canRunForGroup is passed through unchanged, so the controller validates the mappings
            // for either mode.
            return ActionController.ValidateReportParameters(sTableRef, inputParams, canRunForGroup, this.SessionContext);
        }

        [WebMethod(Description = "Validates BaselineParameters ")]
        public List<BaselineParameter> ValidateBaselineParameters(string sTableRef, List<BaselineParameter> inputParams)
        {
            SessionAssert(500);
            return ActionController.ValidateBaselineParameters(sTableRef, inputParams, this.SessionContext);
        }

        [WebMethod(Description = "Return possible field's values or functions list")]
        public List<Array> GetFieldsValuesList(string ObjectId, string Field, string FieldValue)
        {
            SessionAssert(500);

            // A value starting with "$" is treated as a function lookup and goes to the function
            // list with EvalContext.Real rather than the session. Any other value searches field
            // values. A null FieldValue throws here before either search runs.
            if (FieldValue.StartsWith("$"))
            {
                return SearchController.GetFunctionsList(ObjectId, Field, FieldValue, EvalContext.Real);
            }

            return SearchController.GetFieldsValuesList(ObjectId, Field, FieldValue, this.SessionContext);
        }
    }
}
