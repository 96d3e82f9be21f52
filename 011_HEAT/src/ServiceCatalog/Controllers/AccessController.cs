using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.SelfService.Controllers;
using HEAT.SelfService.Models.Locations;
using HEAT.SelfService.Models.scObjects;
using HEAT.ServiceCatalog.Models.Access;
using HEAT.WebUI.ChangeLogger;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.MetadataServices;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class AccessController
    {
        public const string AccessTableRef = "Frs_ServiceCatalog_Access#";

        private const string AccessItemsInTenantDatabase = "Request offering access items are stored in the tenant database (Frs_ServiceCatalog_Access).";

        public static bool IsNewSettingsExist(ISessionContext sessionContext, IConnection connection)
        {
            return Meta.Readonly.Get<ITableMetaData>(AccessTableRef, sessionContext, connection) != null;
        }

        public static AccessItemsContext GetAccessItemsContext(ISessionContext sessionContext, IConnection connection)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(AccessTableRef, sessionContext, connection);
            var context = new AccessItemsContext();
            if (table?.Relationships == null)
                return context;
            foreach (var relationship in table.Relationships)
            {
                context.Relationships[relationship.Key] = relationship.Value;
                context.AccessConfiguration.Add(new AccessConfiguration
                {
                    Relationship = relationship.Key,
                    DisplayName = relationship.Value.DisplayName ?? relationship.Key,
                    Selector = GetSelectorType(relationship.Key, relationship.Value)
                });
            }
            return context;
        }

        public static AccessControlSelectorType GetSelectorType(string relationshipName, IRelationshipMetaData relationship)
        {
            if (IsOrgUnitRelationship(relationshipName) || IsLocationRelationship(relationshipName))
                return AccessControlSelectorType.CheckedTree;
            return AccessControlSelectorType.ValidationCheckedTree;
        }

        public static List<TreeViewSelectorElement> GetValuesAsTree(ISessionContext sessionContext, string relationship, string validationListId)
        {
            if (IsOrgUnitRelationship(relationship))
                return OrganizationalUnitController.GetFullOrgUnitsTree(sessionContext).Select(ToTree).ToList();
            if (IsLocationRelationship(relationship))
                return LocationController.GetConvertedFullLocationsTree(sessionContext).Select(ToTree).ToList();
            return GetValidationValues(sessionContext, validationListId, relationship)
                .Select(v => new TreeViewSelectorElement { RecId = v.RecId, text = v.DisplayName, leaf = true })
                .ToList();
        }

        public static List<AccessValue> GetValidationValues(ISessionContext sessionContext, string validationListId, string relationship)
        {
            throw new NotImplementedException("Validation list values are queried from the tenant database.");
        }

        public static List<AccessItem> GetAccessItems(ISessionContext sessionContext, IConnection connection, string serviceReqTemplateId)
        {
            return GetAccessItems(sessionContext, connection, GetAccessItemsContext(sessionContext, connection), serviceReqTemplateId);
        }

        public static List<AccessItem> GetAccessItems(ISessionContext sessionContext, IConnection connection, AccessItemsContext context, string serviceReqTemplateId)
        {
            throw new NotImplementedException(AccessItemsInTenantDatabase);
        }

        public static List<AccessItem> GetAccessItems(ISessionContext sessionContext, IConnection connection, List<string> ids)
        {
            throw new NotImplementedException(AccessItemsInTenantDatabase);
        }

        public static AccessItem GetAccessItemById(ISessionContext sessionContext, IConnection connection, AccessItemsContext context, string id)
        {
            throw new NotImplementedException(AccessItemsInTenantDatabase);
        }

        public static void InsertAccessItems(ISessionContext sessionContext, List<AccessItem> accessItems, scObjectTransaction transaction,
            ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            throw new NotImplementedException(AccessItemsInTenantDatabase);
        }

        public static void UpdateAccessItems(ISessionContext sessionContext, List<AccessItem> accessItems, scObjectTransaction transaction,
            ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            throw new NotImplementedException(AccessItemsInTenantDatabase);
        }

        public static void DeleteAcessItems(ISessionContext sessionContext, List<AccessItem> accessItems, scObjectTransaction transaction,
            ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            throw new NotImplementedException(AccessItemsInTenantDatabase);
        }

        public static void UpdateBunchOfAccessItems(ISessionContext sessionContext, List<AccessItem> accessItems, string serviceReqTemplateId, scObjectTransaction transaction,
            ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            throw new NotImplementedException(AccessItemsInTenantDatabase);
        }

        private static bool IsOrgUnitRelationship(string relationship)
        {
            return relationship != null && relationship.IndexOf("OrganizationalUnit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsLocationRelationship(string relationship)
        {
            return relationship != null && relationship.IndexOf("Location", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static TreeViewSelectorElement ToTree(OrgUnit unit)
        {
            var children = (unit.lstSubCategories ?? new List<OrgUnit>()).Select(ToTree).ToList();
            return new TreeViewSelectorElement { RecId = unit.strRecId, text = unit.strName, leaf = children.Count == 0, expanded = true, children = children };
        }

        private static TreeViewSelectorElement ToTree(Location location)
        {
            var children = (location.Items ?? new List<Location>()).Select(ToTree).ToList();
            return new TreeViewSelectorElement { RecId = location.RecId, text = location.Name, leaf = children.Count == 0, expanded = true, children = children };
        }
    }
}
