/*
 * Loads dashboard part definitions into SpecialpartMetadata objects with their translations
 * attached, and passes update and delete requests on to overloads that take the same values in
 * another order. GetItems reads the named columns through DashboardMetadataStore and builds one
 * object per returned row, while getUpdate and getDelete only reorder their arguments before
 * forwarding.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using DataLayer;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public partial class SpecialpartMetadata
    {
        /// <summary>
        /// Builds one item per row that ReadRows returns for the key column RecId and the value
        /// recId. The row's own RecId then picks its translations out of locales, so the list is
        /// empty when no row comes back.
        /// </summary>
        private static List<SpecialpartMetadata> GetItems(IConnection connection, Dictionary<string, List<FieldTranslation>> locales, string recId)
        {
            var items = new List<SpecialpartMetadata>();
            foreach (var row in DashboardMetadataStore.ReadRows(connection, "Bradalin_def_DashboardPart", "RecId", recId,
                "RecId", "Name", "Description", "Config", "Type", "LastModDateTime", "CreatedBy", "LastModBy"))
            {
                var id = row.Text("RecId");
                items.Add(new SpecialpartMetadata(id, row.Text("Name"), row.Text("Description"), row.Text("Config"), row.Text("Type"),
                    row.Date("LastModDateTime"), row.Text("CreatedBy"), row.Text("LastModBy"))
                {
                    localeInfo = DashboardPartDefinitionAccess.getTranslations(id, locales)
                });
            }
            return items;
        }

        public static void getUpdate(List<Action<IConnection, List<TransactionalResult>>> _actions, SpecialpartMetadata specialpart, ISessionContext _sessionContext, XElement oldXml, XElement newXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            // The forwarded call puts null in the third position and passes the new XML ahead of
            // the old.
            getUpdate(_actions, specialpart, null, _sessionContext, newXml, oldXml, inMemoryValidator, validatorSqlSchemaState);
        }

        public static void getDelete(List<Action<IConnection, List<TransactionalResult>>> _actions, ISessionContext _sessionContext, string id, XElement oldXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            getDelete(_actions, id, _sessionContext, oldXml, inMemoryValidator, validatorSqlSchemaState);
        }
    }
}
