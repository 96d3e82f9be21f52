/*
 * Exports one integration as an XML package made of its definition row, the connection it links to
 * and its mapping row, each written as a list of named fields. exportPackage reads the three rows
 * through ReadPackageRow on one connection, sets the download name, and writes them with
 * WritePackageRow.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using DataLayer;

namespace SaaS.WebUI.ServiceCatalog.handlers
{
    public partial class TemplateExport
    {
        private static readonly string[] IntegrationFields = { "RecId", "Name", "Active", "Published", "ConnectionLink_RecID" };
        private static readonly string[] ConnectionFields = { "RecId", "Name", "Type", "Server", "DB", "Settings" };
        private static readonly string[] MappingFields = { "RecId", "MappingDefinition" };

        /// <summary>
        /// Throws when the integration is not found; a missing connection or mapping only leaves
        /// out that element.
        /// </summary>
        private string exportPackage(string integrationId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                Dictionary<string, string> integration = ReadPackageRow(connection, integrationDefTable, IntegrationFields, "RecId", integrationId);
                if (integration == null)
                {
                    throw new System.Exception(S._S("Integration {0} was not found.", integrationId));
                }

                string connectionId;
                integration.TryGetValue("ConnectionLink_RecID", out connectionId);
                Dictionary<string, string> integrationConnection = string.IsNullOrEmpty(connectionId)
                    ? null
                    : ReadPackageRow(connection, integrationConnectionTable, ConnectionFields, "RecId", connectionId);
                // The mapping is found by IntegrationLink_RecID, and only the first matching row
                // is used.
                Dictionary<string, string> mapping = ReadPackageRow(connection, integrationMappingTable, MappingFields, "IntegrationLink_RecID", integrationId);

                string integrationName;
                integration.TryGetValue(nameField, out integrationName);
                // The file is named after the trimmed integration name, or after the ID when the
                // row has no value under nameField; for example, "Orders " gives "Orders.xml".
                this.name = (string.IsNullOrEmpty(integrationName) ? integrationId : integrationName.Trim()) + ".xml";

                var output = new StringWriter();
                using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                {
                    writer.WriteStartElement("IntegrationPackage");
                    WritePackageRow(writer, "Integration", integration);
                    WritePackageRow(writer, "Connection", integrationConnection);
                    WritePackageRow(writer, "Mapping", mapping);
                    writer.WriteEndElement();
                }
                // ToString is called after the using block, so the disposed writer has flushed
                // everything into output.
                return output.ToString();
            }
        }

        /// <summary>
        /// Reads the first row where keyField equals keyValue into a dictionary keyed by field
        /// name, or returns null when no row matches.
        /// </summary>
        private static Dictionary<string, string> ReadPackageRow(IConnection connection, string table, string[] fields, string keyField, string keyValue)
        {
            var query = new Query { Connection = connection };
            query.AddTable(table);
            query.AddFields(fields);
            query.AddWhere(r => r.tf[keyField] == (DataValue)keyValue);
            foreach (Record r in query)
            {
                var row = new Dictionary<string, string>();
                foreach (string field in fields)
                {
                    // A null value stays null, and other values are converted with the invariant
                    // culture, so numbers and dates read the same whatever the server's culture.
                    row[field] = r.tf[field].IsNull() ? null : System.Convert.ToString(r.tf[field].GetValue(), System.Globalization.CultureInfo.InvariantCulture);
                }
                return row;
            }
            return null;
        }

        /// <summary>
        /// Writes, for example, &lt;Connection&gt;&lt;Field
        /// name="Server"&gt;db1&lt;/Field&gt;…&lt;/Connection&gt;. A null row writes nothing, and a
        /// null value gives an empty Field, which reads back the same as an empty string.
        /// </summary>
        private static void WritePackageRow(XmlWriter writer, string elementName, Dictionary<string, string> row)
        {
            if (row == null)
            {
                return;
            }

            writer.WriteStartElement(elementName);
            foreach (KeyValuePair<string, string> field in row)
            {
                writer.WriteStartElement("Field");
                writer.WriteAttributeString("name", field.Key);
                if (field.Value != null)
                {
                    writer.WriteString(field.Value);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
