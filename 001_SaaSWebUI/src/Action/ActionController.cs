using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Security;
using IntegrationConnector.DataContract;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Action
{
    public static class ActionController
    {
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

        private static IEnumerable<IQuickActionMetaData> GetTableActions(string tableRef, ISessionContext sessionContext)
        {
            var table = string.IsNullOrEmpty(tableRef) ? null : Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            var tableRefs = new HashSet<string>(table == null ? new[] { tableRef } : table.AllTableRefs(), StringComparer.OrdinalIgnoreCase);
            return Meta.Readonly.GetAll<IQuickActionMetaData>(sessionContext)
                .Where(a => !a.IsInternal && a.TableRef != null && tableRefs.Contains(a.TableRef));
        }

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

        public static List<ToolbarItem> GetToolbarItems(string tableRef, string appUser, string scope, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static void UpdateToolbarDefinition(string objectId, string ownerId, string scope, List<ToolbarItem> data, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static void DeleteGroup(string groupName, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static List<Scope> GetActionScopes(string permissionName, ISessionContext sessionContext)
        {
            // Every role, enabled where the current role's publish rights (permissionName) reach it ("all" reaches every role).
            var permissionData = Services.ObjectPermissionsHelper.GetRolePermissionData(sessionContext.CurrentRole(), sessionContext);
            IModuleRightsMetaData publishRights = null;
            permissionData.policy.PublishRights?.TryGetValue(permissionName, out publishRights);
            var rights = publishRights?.ItemRights;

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

        public static bool CheckActionPublishPermissions(IEnumerable<string> roleScopes, ISessionContext sessionContext)
        {
            if (roleScopes == null || !roleScopes.Any())
            {
                return true;
            }

            var enabled = new HashSet<string>(GetActionScopes("Publish.QuickAction", sessionContext).Where(s => s.enabled).Select(s => s.id), StringComparer.OrdinalIgnoreCase);
            return roleScopes.All(enabled.Contains);
        }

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
            throw new NotImplementedException();
        }

        public static List<List<object>> GetAllObjects(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static List<Array> GetBusinessObjects(ISessionContext sessionContext, string tableRef = null)
        {
            throw new NotImplementedException();
        }

        public static List<Array> GetOLACatalogValues(string catalogId, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static List<Array> GetObjectEditableFields(string tableRef, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static Dictionary<string, List<WSParameterValue>> ValidateWSParameters(string tableRef, List<WSParameterValue> inputParams, List<WSParameterValue> outputParams, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static Dictionary<string, object> ParseExpressions(string tableRef, string otherTableRef, Dictionary<string, object> values, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static Dictionary<string, object> ParseEmailExpressions(string tableRef, string otherTableRef, Dictionary<string, object> values, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static Dictionary<string, object> ParseMobileAddressBookExpression(string tableRef, string otherTableRef, Dictionary<string, object> values, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static List<Array> GetValidEmails(string fieldValue, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static List<Array> ParseWSDL(string wsdl, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static List<Array> ParseWSDLUseBasicAuth(string wsdl, string name, string password, string domainName, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static List<RptParameterValue> ValidateReportParameters(string tableRef, List<RptParameterValue> inputParams, bool canRunForGroup, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static List<BaselineParameter> ValidateBaselineParameters(string tableRef, List<BaselineParameter> inputParams, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static ExportDataDef GetExportDataDef(string quickActionId, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }
    }
}
