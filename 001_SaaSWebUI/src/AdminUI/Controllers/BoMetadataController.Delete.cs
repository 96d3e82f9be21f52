/*
 * Supports business object deletion. One method removes the rule metadata and searches attached to
 * a table; the other refuses to delete a group base while it still has members and reports their
 * count through the sync result.
 */
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDef = MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class BoMetadataController
    {
        private static void DeleteRelatedMetadata(string tableRef, ISessionContext context, IConnection connection)
        {
            if (Meta.Readonly.Get<IRuleMetaData>(tableRef, context, connection) != null)
            {
                Meta.Writable.Delete<MetaDataDef.RuleMetaData>(tableRef, context, connection);
            }

            // Search ids are gathered into a list first and then deleted one by one. ObjectId is
            // matched case-insensitively.
            var searchIds = Meta.Readonly.GetAll<ISearchMetaData>(context)
                .Where(s => string.Equals(s.ObjectId, tableRef, System.StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Id)
                .ToList();
            foreach (var searchId in searchIds)
            {
                Meta.Writable.Delete<MetaDataDef.SearchMetaData>(searchId, context, connection);
            }
        }

        private bool OkayToDeleteGroupBase(MetaDataDef.TableMetaData table, DataLayer.DbMaintenance.DBMaintain.SyncResult result)
        {
            // The base itself is excluded from its subtypes, so a group holding only the base
            // passes. With two members, for example, the error reads "There are 2 member
            // object(s)…".
            var members = MetadataUtils.FindTableSubtypes(table.TableRef, _context, _connection)
                .Where(m => m != null && m.TableRef != table.TableRef)
                .ToList();
            if (members.Any())
            {
                result.AddError(S._S("There are {0} member object(s) in the group {1}. Please remove them first.", members.Count, table.DisplayName));
                return false;
            }
            return true;
        }
    }
}
