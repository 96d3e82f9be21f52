/*
 * Backfills the FieldType of validation list query conditions in revision 609 change XML, so that
 * a condition naming a table field but carrying no type gets the expression type of that field.
 * Insert XML and both the inserted and the updated query entries of update XML go through
 * ProcessValidationListConditions. That method looks up the field's data type on the list's table,
 * maps it with ExpressionParser2.ToExpressionType, and skips the result "any".
 * SetConditionFieldType then writes the type as plain text for inserts, or inside a First child
 * for updates.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;
using DataLayer;
using static DataLayer.Meta;
using DataLayer.Syntax;
using DataLayer.Utils;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.MetadataServices.Revisions
{
    internal class ByRevision609 : MetadataRevisionHandlerBase<ValidationListDefinition>
    {
        public ByRevision609() : base(609)
        {
        }
        protected override void HandleInsert(XElement xml, ValidationListDefinition validationListMeta,ISessionContext sessionContext)
        {
            var tableMeta = global::DataLayer.Meta.Writable.Get<TableMetaData>(validationListMeta.TableRef, sessionContext);
            // The table metadata is loaded from the list's TableRef once and shared by every
            // condition in the XML.
            this.ProcessValidationListConditions(xml.XPathSelectElements("./Queries/Query/."),validationListMeta, tableMeta);
        }

        protected override void HandleUpdate(XElement xml,ValidationListDefinition oldValidationListMeta, ValidationListDefinition patchedValidationListMeta, ISessionContext sessionContext)
        {
            var tableMeta = global::DataLayer.Meta.Writable.Get<TableMetaData>(patchedValidationListMeta.TableRef, sessionContext);
            // New query entries in an update are handled like inserts, with the type written
            // straight into the condition.
            this.ProcessValidationListConditions(xml.XPathSelectElements("./Updates/Queries/Inserts/Query/."),patchedValidationListMeta, tableMeta);
            // Changed query entries take the update path, which compares each entry against the
            // same index in the old definition.
            this.ProcessValidationListConditions(xml.XPathSelectElements("./Updates/Queries/Updates/Query/."),patchedValidationListMeta, tableMeta, false, oldValidationListMeta);
        }

        private void ProcessValidationListConditions(IEnumerable<XElement> conditions, ValidationListDefinition validationListMeta, TableMetaData tableMeta, bool insert = true, ValidationListDefinition oldValidationListMeta = null)
        {
            foreach (var condition in conditions)
            {
                // The index attribute ties the XML condition to an entry of the patched Query
                // list, so the two must stay aligned.
                var _index = int.Parse(condition.Attribute("BRADALIN_Index").Value);
                var _searchCondition = validationListMeta.Query[_index];
                // Only conditions that name a field and still lack a FieldType are touched, so
                // types that are already set are never overwritten.
                if (!string.IsNullOrEmpty(_searchCondition.FieldName)&&_searchCondition.FieldType==null)
                {
                    if (insert)
                    {
                        FieldMetaData fieldMeta;
                        if (tableMeta.Fields.TryGetValue(_searchCondition.FieldName, out fieldMeta))
                        {
                            string fieldType = ExpressionParser2.ToExpressionType(fieldMeta.DataType);
                            if (!string.Equals(fieldType, "any", StringComparison.Ordinal))
                            {
                                this.SetConditionFieldType(condition, fieldType, insert);
                            }
                        }
                    }
                    else if(oldValidationListMeta!=null)
                    {
                        var oldSearchCondition = oldValidationListMeta.Query[_index];
                        FieldMetaData fieldMeta;
                        // The patched FieldType is null here, so the second test holds only when
                        // the old condition had a type. The field name must also be unchanged and
                        // must still exist on the table.
                        if (string.Equals(_searchCondition.FieldName,oldSearchCondition.FieldName,StringComparison.Ordinal)
                            && !string.Equals(_searchCondition.FieldType, oldSearchCondition.FieldType,StringComparison.Ordinal)
                            && tableMeta.Fields.TryGetValue(_searchCondition.FieldName, out fieldMeta))
                        {
                            string fieldType = ExpressionParser2.ToExpressionType(fieldMeta.DataType);
                            if (!string.Equals(fieldType, "any", StringComparison.Ordinal))
                            {
                                // Update XML carries new values under the condition's Updates
                                // child, so the type is written there with insert set to false.
                                this.SetConditionFieldType(condition.XPathSelectElement("./Updates/."), fieldType, insert);
                            }
                        }
                    }
                }
            }   
        }

        /// <summary>
        /// A missing FieldType element is created with a CLR_Type attribute naming System.String.
        /// The value goes in as direct text for inserts, or wrapped in a First element for updates.
        /// An existing element has its text or its First child's text replaced.
        /// </summary>
        private void SetConditionFieldType(XElement element, string newFieldType, bool insert=true)
        {
            var xElement = element.Element("FieldType");
            if (xElement == null)
            {
                if (insert)
                {
                    element.Add(new XElement("FieldType", new XAttribute("CLR_Type", typeof(string).FullName),
                        newFieldType));
                }
                else
                {
                    element.Add(new XElement("FieldType", new XAttribute("CLR_Type", typeof(string).FullName), 
                        new XElement("First",newFieldType)));
                }
            }
            else
            {
                if (insert)
                {
                    xElement.Value = newFieldType;
                }
                else
                {
                    xElement.Element("First").Value = newFieldType;
                }
            }
        }
    }
}
