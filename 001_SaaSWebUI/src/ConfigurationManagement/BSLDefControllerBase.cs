using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.ConfigurationManagement
{
    /// <summary>
    /// Holds the baseline definitions (the change-controlled business objects with their fields and relationships).
    /// </summary>
    public abstract class BSLDefControllerBase
    {
        protected BSLDefControllerBase()
        {
            BSLItemDefs = new List<BSLItemDef>();
        }

        protected List<BSLItemDef> BSLItemDefs { get; set; }

        public List<BSLItemDef> GetBSLItemDefs()
        {
            return BSLItemDefs;
        }

        public void LoadBSLMetaData(ISessionContext context)
        {
            throw new NotImplementedException();
        }

        public GenericResult SaveBslDefinition(BSLItemDef item, List<BSLFieldDef> fields, List<BSLRelationshipDef> relations, ISessionContext context)
        {
            throw new NotImplementedException();
        }

        protected bool isTableRefExist(string tableRef)
        {
            return BSLItemDefs.Exists(item => string.Equals(item.TableRef, tableRef, StringComparison.OrdinalIgnoreCase));
        }

        protected bool isTableExist(List<BSLItemDef> items, string tableName)
        {
            return items.Exists(item => string.Equals(item.TableName, tableName, StringComparison.OrdinalIgnoreCase));
        }

        protected List<string> getRelatedTableRef(List<BSLItemDef> items, string tableName)
        {
            return items
                .Where(item => string.Equals(item.TableName, tableName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(item.TableRef))
                .Select(item => item.TableRef)
                .ToList();
        }
    }
}
