/*
 * Builds a DataSegmentation for a business object. When the table is a group base, each derived
 * type becomes an entry; otherwise the table itself is the only entry. Entries are keyed by
 * TableRef and take DisplayName as their shown name, falling back to DesignerName.
 */
using System;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static class ObjectPermissionsController
    {
        public static DataSegmentation GetDataSegmentation(string tableRef, ISessionContext context)
        {
            var result = new DataSegmentation { tableRef = tableRef };
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            if (table == null)
            {
                throw new ApplicationException(S._S("Business object not found: {0}", tableRef));
            }

            if (table.IsGroupBase())
            {
                foreach (var member in table.GetDerivedTypes(context))
                {
                    AddObject(result, member);
                }
            }

            // This also covers a group base that yields no derived types, so a found table always
            // leaves at least one entry.
            if (result.objects.Count == 0)
            {
                AddObject(result, table);
            }

            return result;
        }

        private static void AddObject(DataSegmentation segmentation, ITableMetaData table)
        {
            // A repeated TableRef keeps its first entry instead of reaching Add with an existing
            // key.
            if (table == null || segmentation.objects.ContainsKey(table.TableRef))
            {
                return;
            }

            segmentation.objects.Add(table.TableRef, new DSObjectData
            {
                tableMetaData = table,
                displayName = string.IsNullOrEmpty(table.DisplayName) ? table.DesignerName : table.DisplayName
            });
        }
    }
}
