/*
 * Static helpers behind the quick-action and toolbar designer. They list a business object's
 * actions, filtered by role and disabled state and marked with edit and delete rights. They also
 * regroup actions from a posted toolbar tree, remove group names, and work out which roles a user
 * may publish to. The parse and validate helpers check the expressions and parameters of the
 * different action types before they are saved. Actions are read from read-only metadata; changes
 * load a writable definition through QuickActionsController.GetActionDefinition and save it with
 * UpdateQuickAction. The ownership rule in CheckActionModifyPermissions applies to listing,
 * regrouping and group removal alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Security;
using IntegrationConnector.DataContract;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Expressions;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.QuickActions;

namespace SaaS.WebUI.Action
{
    public static class ActionController
    {
        /// <summary>
        /// One role in a publish-scope list: id is the role name, role its display name, and
        /// enabled whether the current role may publish to it.
        /// </summary>
        public class Scope
        {
            public string id;

            public string role;

            public bool enabled;
        }

        public static List<ActionListItem> GetActionsList(string tableRef, string appUser, ISessionContext sessionContext, bool includeDisabled = false, bool includeAll = false)
        {
            // includeAll: every action of the object, whatever role it is published to; otherwise only the current role's.
            string role = sessionContext.CurrentRole();
            // Disabled actions are dropped unless includeDisabled is set, and an action with no
            // role scopes is shown to every role. Results are ordered by group name, then by
            // action name. ActionId is null when the stored ID is not a GUID, and the rights are
            // checked per action against its owner.
            return GetTableActions(tableRef, sessionContext)
                .Where(a => includeDisabled || !a.IsDisabled)
                .Where(a => includeAll || a.RoleScopes == null || a.RoleScopes.Count == 0
                    || a.RoleScopes.Contains(role, StringComparer.OrdinalIgnoreCase))
                .OrderBy(a => a.GroupName).ThenBy(a => a.Name)
                .Select(a => new ActionListItem
                {
                    ActionId = Guid.TryParse(a.Id, out Guid id) ? id : (Guid?)null,
                    Name = a.Name,
                    Description = a.Description,
                    OwnerId = a.OwnerId,
                    ObjectId = a.TableRef,
                    ActionType = a.ActionType,
                    DisabledExpression = a.DisabledExpression as ExpressionMetaData,
                    HiddenExpression = a.HiddenExpression as ExpressionMetaData,
                    IsDisabled = a.IsDisabled,
                    CanUpdate = CheckActionModifyPermissions(a.OwnerId, sessionContext, SecurityRight.Modify),
                    CanDelete = CheckActionModifyPermissions(a.OwnerId, sessionContext, SecurityRight.Delete)
                })
                .ToList();
        }

        /// <summary>
        /// When the object is found, actions of any of its AllTableRefs match; otherwise only the
        /// given reference is used. Internal actions and actions with no table reference are never
        /// returned.
        /// </summary>
        private static IEnumerable<IQuickActionMetaData> GetTableActions(string tableRef, ISessionContext sessionContext)
        {
            var table = string.IsNullOrEmpty(tableRef) ? null : Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            var tableRefs = new HashSet<string>(table == null ? new[] { tableRef } : table.AllTableRefs(), StringComparer.OrdinalIgnoreCase);
            return Meta.Readonly.GetAll<IQuickActionMetaData>(sessionContext)
                .Where(a => !a.IsInternal && a.TableRef != null && tableRefs.Contains(a.TableRef));
        }

        /// <summary>
        /// Applies the default filters of GetActionsList (enabled actions, current role) before
        /// matching the type without regard to case.
        /// </summary>
        public static List<ActionListItem> GetActionsListByType(string tableRef, string appUser, string actionType, ISessionContext sessionContext)
        {
            return GetActionsList(tableRef, appUser, sessionContext)
                .Where(a => string.Equals(a.ActionType, actionType, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        public static IEnumerable<QuickActionMetaData> GetQuickActionsListAll(string tableRef, ISessionContext sessionContext)
        {
            return GetQuickActionsListAll(tableRef, null, sessionContext);
        }

        /// <summary>
        /// Unlike GetTableActions, this matches only the exact table reference and keeps internal
        /// and disabled actions. Each action is cloned into writable metadata.
        /// </summary>
        public static IEnumerable<QuickActionMetaData> GetQuickActionsListAll(string tableRef, string quickActionType, ISessionContext sessionContext)
        {
            return Meta.Readonly.GetAll<IQuickActionMetaData>(sessionContext)
                .Where(a => string.Equals(a.TableRef, tableRef, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(quickActionType) || string.Equals(a.ActionType, quickActionType, StringComparison.OrdinalIgnoreCase)))
                .Select(a => a.CloneToWritable())
                .ToList();
        }

        public static List<ExpressionMetaData> GetToolbarExpressions(string tableRef, ISessionContext sessionContext)
        {
            // The disabled/hidden conditions of the object's toolbar actions; their fields are read with the record.
            return GetTableActions(tableRef, sessionContext)
                .Where(a => !a.IsDisabled)
                .SelectMany(a => new[] { a.DisabledExpression, a.HiddenExpression })
                .OfType<ExpressionMetaData>()
                .ToList();
        }

        /// <summary>
        /// Only group entries are kept, so actions outside any group produce no toolbar item. Item
        /// IDs are prefixed "Group:" and "Action:".
        /// </summary>
        public static List<ToolbarItem> GetToolbarItems(string tableRef, string appUser, string scope, ISessionContext sessionContext)
        {

            // The object's shared and personal actions, grouped by their group names (scope is the list's show mode).
            return QuickActionsController.GetQuickActionsList(tableRef, scope, appUser, true, true, sessionContext)
                .OfType<ActionGroup>()
                .Select(g => new ToolbarItem
                {
                    Id = "Group:" + g.pureGroupName,
                    Name = g.Name,
                    Type = "Group",
                    IsGroup = true,
                    Items = g.Items.Select(a => new ToolbarItem
                    {
                        Id = "Action:" + a.ActionId,
                        Name = a.Name,
                        Type = a.ActionType,
                        ActionId = a.ActionId?.ToString()
                    }).ToList()
                })
                .ToList();
        }

        public static void UpdateToolbarDefinition(string objectId, string ownerId, string scope, List<ToolbarItem> data, ISessionContext sessionContext)
        {

            // The posted tree places each action in a group (or at the top, without a group): actions that moved are saved.
            var table = Meta.Readonly.Get<ITableMetaData>(objectId, sessionContext);
            // An unknown object is rejected before any action is looked at.
            if (table == null)
            {
                throw new InvalidOperationException(S._S("Business object not found: {0}", objectId));
            }

            var tableRefs = new HashSet<string>(table.AllTableRefs(), StringComparer.OrdinalIgnoreCase);
            var placed = new List<KeyValuePair<string, string>>();
            // Actions inside a group take that group's name, and top-level actions take an empty
            // name. For example, a group "Tools" holding A1 followed by a top-level A2 gives (A1,
            // "Tools") and (A2, "").
            foreach (var item in data ?? new List<ToolbarItem>())
            {
                if (item.IsGroup)
                {
                    placed.AddRange((item.Items ?? new List<ToolbarItem>()).Where(i => !string.IsNullOrEmpty(i.ActionId))
                        .Select(i => new KeyValuePair<string, string>(i.ActionId, item.Name)));
                }
                else if (!string.IsNullOrEmpty(item.ActionId))
                {
                    placed.Add(new KeyValuePair<string, string>(item.ActionId, string.Empty));
                }
            }

            // Placements are checked and saved in list order, and an action that is unknown or
            // belongs to another object throws when it is reached.
            foreach (var pair in placed)
            {
                var action = QuickActionsController.GetActionDefinition(pair.Key, sessionContext);
                if (action == null || !tableRefs.Contains(action.TableRef ?? string.Empty))
                {
                    throw new InvalidOperationException(S._S("Quick action {0} is not an action of {1}", pair.Key, objectId));
                }

                // A null group and an empty group count as equal. The comparison is ordinal, so a
                // change of case alone is saved as a move.
                if (string.Equals(action.GroupName ?? string.Empty, pair.Value ?? string.Empty, StringComparison.Ordinal))
                {
                    continue;
                }

                // Because && binds tighter than ||, this throws when a given ownerId differs from
                // the action's non-empty owner, or when the modify check fails.
                if (!string.IsNullOrEmpty(ownerId) && !string.IsNullOrEmpty(action.OwnerId) && !string.Equals(action.OwnerId, ownerId, StringComparison.OrdinalIgnoreCase)
                    || !CheckActionModifyPermissions(action.OwnerId, sessionContext, SecurityRight.Modify))
                {
                    throw new UnauthorizedAccessException(S._S("You are not allowed to perform this operation."));
                }

                action.GroupName = pair.Value;
                QuickActionsController.UpdateQuickAction(action, null, sessionContext);
            }
        }

        public static void DeleteGroup(string groupName, ISessionContext sessionContext)
        {

            // A group is only a name its actions share: deleting it leaves its actions without a group.
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ArgumentException(S._S("Group name is empty"));
            }

            // Group names match without regard to case, and only the IDs are collected because
            // each action is reloaded as a writable definition below.
            var actions = Meta.Readonly.GetAll<IQuickActionMetaData>(sessionContext)
                .Where(a => string.Equals(a.GroupName, groupName, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Id)
                .ToList();
            // A name that no action carries is reported as an unknown group.
            if (actions.Count == 0)
            {
                throw new InvalidOperationException(S._S("Group not found: {0}", groupName));
            }

            foreach (var id in actions)
            {
                var action = QuickActionsController.GetActionDefinition(id, sessionContext);
                // Actions the user may not modify are skipped without error, so they keep the
                // group name.
                if (!CheckActionModifyPermissions(action.OwnerId, sessionContext, SecurityRight.Modify))
                {
                    continue;
                }

                action.GroupName = string.Empty;
                QuickActionsController.UpdateQuickAction(action, null, sessionContext);
            }
        }

        public static List<Scope> GetActionScopes(string permissionName, ISessionContext sessionContext)
        {
            // Every role, enabled where the current role's publish rights (permissionName) reach it ("all" reaches every role).
            var permissionData = Services.ObjectPermissionsHelper.GetRolePermissionData(sessionContext.CurrentRole(), sessionContext);
            IModuleRightsMetaData publishRights = null;
            // When the role has no publish rights under this name, rights stays null and every
            // role comes back disabled.
            permissionData.policy.PublishRights?.TryGetValue(permissionName, out publishRights);
            var rights = publishRights?.ItemRights;

            // A role is enabled when the rights contain the key "all" or the role's name.
            return Authorization.GetAllRoleNames(sessionContext, "").Select(r => new Scope
            {
                id = r.Name,
                role = r.DisplayName,
                enabled = rights != null && (rights.ContainsKey("all") || rights.ContainsKey(r.Name))
            }).ToList();
        }

        public static List<Scope> GetSearchScopes(ISessionContext sessionContext)
        {
            return GetActionScopes("Publish.Search", sessionContext);
        }

        /// <summary>
        /// A missing session is refused. An action with no owner, or owned by the current login
        /// (case ignored), may be changed; any other needs admin-tool rights. requiredRight does
        /// not affect the result.
        /// </summary>
        public static bool CheckActionModifyPermissions(string ownerId, ISessionContext sessionContext, SecurityRight requiredRight)
        {
            if (sessionContext == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(ownerId) || string.Equals(ownerId, sessionContext.LoginID(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return Authorization.CanRunAdminTool(sessionContext);
        }

        /// <summary>
        /// No scopes means no restriction. Otherwise every scope must be a role enabled for
        /// "Publish.QuickAction": scopes {A, B} with only A enabled give false.
        /// </summary>
        public static bool CheckActionPublishPermissions(IEnumerable<string> roleScopes, ISessionContext sessionContext)
        {
            if (roleScopes == null || !roleScopes.Any())
            {
                return true;
            }

            var enabled = new HashSet<string>(GetActionScopes("Publish.QuickAction", sessionContext).Where(s => s.enabled).Select(s => s.id), StringComparer.OrdinalIgnoreCase);
            return roleScopes.All(enabled.Contains);
        }

        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            try
            {
                return new System.Net.Mail.MailAddress(email).Address == email.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// An explicit other object wins; without one the action's own object is used, and the
        /// result is null when neither is available.
        /// </summary>
        public static string GetOtherTableRef(QuickActionMetaData action, string otherTableRef)
        {
            if (!string.IsNullOrEmpty(otherTableRef))
            {
                return otherTableRef;
            }

            return action?.TableRef;
        }

        public static List<Array> GetChildObjects(string tableRef, ISessionContext sessionContext)
        {

            return QuickActionsController.GetChildObjects(tableRef, false, sessionContext).Cast<Array>().ToList();
        }

        public static List<List<object>> GetAllObjects(ISessionContext sessionContext)
        {

            return QuickActionsController.GetAllObjects(true, sessionContext).Select(r => r.ToList()).ToList();
        }

        public static List<Array> GetBusinessObjects(ISessionContext sessionContext, string tableRef = null)
        {

            // With an object: the objects related to it; without: the business objects that are not pure validation lists.
            if (!string.IsNullOrEmpty(tableRef))
            {
                return GetChildObjects(tableRef, sessionContext);
            }

            // Column 0 of each row from GetAllObjects is taken as the object's table reference.
            var validationOnly = new HashSet<string>(Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(sessionContext)
                .Where(t => t.PureValidationObject).Select(t => t.TableRef), StringComparer.OrdinalIgnoreCase);
            return QuickActionsController.GetAllObjects(true, sessionContext)
                .Where(r => !validationOnly.Contains((string)r[0]))
                .Cast<Array>().ToList();
        }

        public static List<Array> GetOLACatalogValues(string catalogId, ISessionContext sessionContext)
        {

            // The visible parameters of a catalog item (request offering): name, display name and control type.
            using (var connection = new Connection(sessionContext))
            {
                var query = new Query { Connection = connection };
                query.AddTable("ServiceReqTemplateParam");
                query.AddFields("Name", "DisplayName", "DisplayType", "SequenceNum", "IsHidden");
                query.AddWhere(r => r.tf["ParentLink_RecID"] == catalogId);
                // An empty display name falls back to the parameter name. Hidden parameters are
                // dropped in memory, and a non-numeric sequence number sorts as 0; OrderBy is
                // stable, so ties keep the query order.
                return query.Select(r => new
                    {
                        row = (Array)new object[] { r.tf["Name"].GetString(), r.tf["DisplayName"].FetchString() ?? r.tf["Name"].GetString(), r.tf["DisplayType"].FetchString() },
                        order = r.tf["SequenceNum"].FetchString(),
                        hidden = string.Equals(r.tf["IsHidden"].FetchString(), "True", StringComparison.OrdinalIgnoreCase)
                    })
                    .ToList()
                    .Where(p => !p.hidden)
                    .OrderBy(p => int.TryParse(p.order, out int n) ? n : 0)
                    .Select(p => p.row)
                    .ToList();
            }
        }

        public static List<Array> GetObjectEditableFields(string tableRef, ISessionContext sessionContext)
        {

            return QuickActionsController.GetObjectEditableFields(tableRef, sessionContext);
        }

        public static Dictionary<string, List<WSParameterValue>> ValidateWSParameters(string tableRef, List<WSParameterValue> inputParams, List<WSParameterValue> outputParams, ISessionContext sessionContext)
        {

            // Input values are expressions over the record; outputs name the record's fields that take the returned values.
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            if (table == null)
            {
                throw new ActionException(S._E("Business object not found: {0}", tableRef));
            }

            // Each input's Expression is replaced in place, with "string" as the type when none is
            // given; a parse failure propagates to the caller.
            foreach (var p in inputParams ?? new List<WSParameterValue>())
            {
                p.Expression = SystemActionDef.ParseExpressionText(p.ExpressionText, string.IsNullOrEmpty(p.ParameterType) ? "string" : p.ParameterType, tableRef, null, true, sessionContext);
            }

            foreach (var p in outputParams ?? new List<WSParameterValue>())
            {
                // Outputs are only checked for existence: an empty field name is allowed, and an
                // unknown field stops validation.
                if (!string.IsNullOrEmpty(p.ExpressionText) && !table.Fields.ContainsKey(p.ExpressionText))
                {
                    throw new ActionException(S._E("Field {0} of {1} not found for output parameter {2}.", p.ExpressionText, table.DisplayName, p.Parameter));
                }
            }

            // The same parameter objects are returned under fixed keys, and null lists come back
            // as empty lists.
            return new Dictionary<string, List<WSParameterValue>>
            {
                { "inputParams", inputParams ?? new List<WSParameterValue>() },
                { "outputParams", outputParams ?? new List<WSParameterValue>() }
            };
        }

        public static Dictionary<string, object> ParseExpressions(string tableRef, string otherTableRef, Dictionary<string, object> values, ISessionContext sessionContext)
        {

            // The texts come back with each $(...) expression as its index $(n); the expressions come back parsed, in that order.
            var expressions = new List<ExpressionMetaData>();
            // The helper fills the expressions list while it rewrites the texts, so the list is
            // complete only after this call.
            var result = QuickActionsHelper.ParseExpressions(tableRef, string.IsNullOrEmpty(otherTableRef) ? null : otherTableRef, values ?? new Dictionary<string, object>(), expressions, sessionContext)
                .ToDictionary(p => p.Key, p => (object)p.Value);
            result["Expressions"] = expressions;
            // The raw expression texts are gathered from every string value, in the dictionary's
            // value order.
            result["ExpressionsText"] = (values ?? new Dictionary<string, object>()).Values.OfType<string>().SelectMany(ExpressionUtils.ExtractExpressions).ToList();
            return result;
        }

        public static Dictionary<string, object> ParseEmailExpressions(string tableRef, string otherTableRef, Dictionary<string, object> values, ISessionContext sessionContext)
        {

            // A Send Email action's config: the expressions of its subject and body, and its attachments filter, parsed into it.
            var texts = new Dictionary<string, object>();
            // Only the subject and body are parsed as text with expressions; values must not be
            // null here.
            foreach (var key in new[] { "Subject", "BodyText" })
            {
                if (values.TryGetValue(key, out object text))
                {
                    texts[key] = text;
                }
            }

            var parsed = ParseExpressions(tableRef, otherTableRef, texts, sessionContext);
            // The parsed results are written into the caller's dictionary, which is also returned.
            values["Expressions"] = parsed["Expressions"];
            values["ExpressionsText"] = parsed["ExpressionsText"];
            values.TryGetValue("AttachmentsFilter", out object filter);
            // The attachments filter is parsed as a boolean expression; a missing filter passes
            // null text.
            values["AttachmentsFilterExpr"] = SystemActionDef.ParseExpressionText(filter as string, "boolean", tableRef, string.IsNullOrEmpty(otherTableRef) ? null : otherTableRef, true, sessionContext);
            return values;
        }

        public static Dictionary<string, object> ParseMobileAddressBookExpression(string tableRef, string otherTableRef, Dictionary<string, object> values, ISessionContext sessionContext)
        {

            // Each value is one whole expression (a user field of the address book): it comes back parsed under its key.
            var result = new Dictionary<string, object>();
            foreach (var pair in values ?? new Dictionary<string, object>())
            {
                // A value that is not a string is parsed as null text.
                result[pair.Key] = SystemActionDef.ParseExpressionText(pair.Value as string, "string", tableRef, string.IsNullOrEmpty(otherTableRef) ? null : otherTableRef, true, sessionContext);
            }

            return result;
        }

        public static List<Array> GetValidEmails(string fieldValue, ISessionContext sessionContext)
        {

            // The users whose e-mail address or name contains the last address being typed, with a valid address.
            var typed = (fieldValue ?? string.Empty).Split(';', ',').Last().Trim();
            var userTableRef = new IdentityStore(sessionContext).CurrentUserTableRef;
            var rows = (List<object>)QuickActionsController.FindAddressBookCustomObject(userTableRef, new[] { "PrimaryEmail", "DisplayName" }, typed, sessionContext);
            // Entries whose PrimaryEmail fails IsValidEmail are dropped, and each row is returned
            // as an address and a display name.
            return rows.Cast<Dictionary<string, object>>()
                .Select(r => new { email = r["PrimaryEmail"] as string, name = r["DisplayName"] as string })
                .Where(r => IsValidEmail(r.email))
                .Select(r => (Array)new object[] { r.email, r.name })
                .ToList();
        }

        public static List<Array> ParseWSDL(string wsdl, ISessionContext sessionContext)
        {

            return QuickActionsController.ParseWSDL(wsdl, sessionContext);
        }

        public static List<Array> ParseWSDLUseBasicAuth(string wsdl, string name, string password, string domainName, ISessionContext sessionContext)
        {

            return QuickActionsController.ParseWSDLUseBasicAuth(wsdl, name, password, domainName, sessionContext);
        }

        public static List<RptParameterValue> ValidateReportParameters(string tableRef, List<RptParameterValue> inputParams, bool canRunForGroup, ISessionContext sessionContext)
        {

            // A report run for a group of records has no single record: its parameter values may not use the record's fields.
            foreach (var p in inputParams ?? new List<RptParameterValue>())
            {
                p.Expression = SystemActionDef.ParseExpressionText(p.ExpressionText, string.IsNullOrEmpty(p.ParameterType) ? "string" : p.ParameterType, tableRef, null, true, sessionContext);
                // When the report can run for a group, any parameter whose parsed expression
                // refers to a record field stops validation with an exception.
                if (canRunForGroup && p.Expression != null && p.Expression.FieldRefs != null && p.Expression.FieldRefs.Count > 0)
                {
                    throw new ActionException(S._E("Parameter {0} of a report run for a group can not use fields of the record.", p.Parameter));
                }
            }

            return inputParams ?? new List<RptParameterValue>();
        }

        public static List<BaselineParameter> ValidateBaselineParameters(string tableRef, List<BaselineParameter> inputParams, ISessionContext sessionContext)
        {

            foreach (var p in inputParams ?? new List<BaselineParameter>())
            {
                // Parsed the same way as web-service inputs: in place, with "string" as the
                // default type.
                p.Expression = SystemActionDef.ParseExpressionText(p.ExpressionText, string.IsNullOrEmpty(p.ParameterType) ? "string" : p.ParameterType, tableRef, null, true, sessionContext);
            }

            return inputParams ?? new List<BaselineParameter>();
        }

        public static ExportDataDef GetExportDataDef(string quickActionId, ISessionContext sessionContext)
        {

            // The lookup must return an export data action; any other action type, or none,
            // throws.
            var action = Meta.Readonly.Get<QuickActionMetaData>(quickActionId, sessionContext) as ExportDataActionMetaData;
            if (action == null)
            {
                throw new ActionException(S._E("Quick action {0} is not an export data action.", quickActionId));
            }

            return new ExportDataDef();
        }
    }
}
