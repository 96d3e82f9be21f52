/*
 * Corrects field types in table metadata XML at revision 635, for field inserts on new tables and
 * for field inserts and type-changing field updates on existing tables, skipping tables whose
 * TableRef starts with "Audit_". Both handlers load writable metadata for every table into a
 * dictionary keyed by TableRef. They pass it to ProcessFields, which asks TryGetCorrectFieldType
 * for a corrected type for each field and for its related fields. SetFieldType then writes each
 * result into the XML. Inserts store the type as a plain element value, while updates store it
 * under a "First" child. The Is*Field helpers classify a field by data type and by its companion
 * fields, found either through link or validation metadata or through the name suffixes below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Xml.XPath;

namespace SaaS.WebUI.MetadataServices.Revisions
{
    internal partial class ByRevision635 : MetadataRevisionHandlerBase<TableMetaData>
    {
        /// <summary>
        /// Suffixes tie companion fields to a root field by name, e.g. "Owner", "Owner_RecID" and
        /// "Owner_Category". All matching is ordinal, so case must match exactly.
        /// </summary>
        private const string RECID_SUFFIX = "_RecID";
        private const string CATEGORY_SUFFIX = "_Category";
        private const string VALID_SUFFIX = "_Valid";
        private const string CURRENCY_SUFFIX = "_Currency";
        private const string CURRENCYVALID_SUFFIX = "_CurrencyValid";
        private const string TIMEZONE_SUFFIX = "_timezone";
        private const string LINK_SUFFIX = "Link";

        // Table refs for which Legacy DataType verification does not need to be checked for link fields during deployment of package xml
        private static readonly string[] ObjectsToSkipDataTypeVerificationForLinkFields = new string[]{"Frs_ops_change_log#", "Frs_ops_change_log_txid#" };

        /// <summary>
        /// The base handler is given revision number 635.
        /// </summary>
        public ByRevision635() : base(635) { }

        /// <summary>
        /// An inserted table has all of its fields under ./Fields, so each one is handled in insert
        /// form with no previous metadata.
        /// </summary>
        protected override void HandleInsert(XElement xml, TableMetaData tableMeta, ISessionContext sessionContext)
        {
            //Apply no changes to Audit tables
            if (tableMeta.TableRef.StartsWith("Audit_", StringComparison.Ordinal))
            {
                return;
            }

            // The trailing "/." selects the Field elements themselves.
            var fields = xml.XPathSelectElements("./Fields/Field/.");
            if (fields.Any())
            {
                // Loaded only when there is at least one field, since it fetches full writable
                // metadata for every table. ToDictionary throws if two tables share a TableRef.
                var tables = Meta.Readonly.GetAll<ITableMetaDataBrief>(sessionContext, null)
                                 .Select(t => new KeyValuePair<string, TableMetaData>(t.TableRef, Meta.Writable.Get<TableMetaData>(t.TableRef, sessionContext, null)))
                                 .ToDictionary(t => t.Key, t => t.Value);
                this.ProcessFields(fields, tableMeta, tables, null, true);
            }
        }

        protected override void HandleUpdate(XElement xml, TableMetaData oldTableMeta, TableMetaData patchedTableMeta, ISessionContext sessionContext)
        {
            //Apply no changes to Audit tables
            if (patchedTableMeta.TableRef.StartsWith("Audit_", StringComparison.Ordinal))
            {
                return;
            }

            // Fields added and fields changed by an update sit in separate lists under
            // ./Updates/Fields.
            var insertFields = xml.XPathSelectElements("./Updates/Fields/Inserts/Field/.");
            var updateFields = xml.XPathSelectElements("./Updates/Fields/Updates/Field/.");
            if (insertFields.Any() || updateFields.Any())
            {
                var tables = Meta.Readonly.GetAll<ITableMetaDataBrief>(sessionContext, null)
                                 .Select(t => new KeyValuePair<string, TableMetaData>(t.TableRef, Meta.Writable.Get<TableMetaData>(t.TableRef, sessionContext, null)))
                                 .ToDictionary(t => t.Key, t => t.Value);
                // Fields added during an update are new to the table, so they take the plain
                // insert form with no old metadata.
                this.ProcessFields(insertFields, patchedTableMeta, tables, null, true);
                // for update we process only fields with modified field type
                this.ProcessFields(updateFields, patchedTableMeta, tables, oldTableMeta, false);
            }
        }

        /// <summary>
        /// For each Field element, looks up its metadata in tableMeta by the FRS_ID attribute. When
        /// a corrected type is found, it writes that type and the types of related fields into the
        /// same sequence of elements. With insert false, only fields whose type differs from
        /// oldTableMeta are touched, and values go under each element's Updates child.
        /// </summary>
        private void ProcessFields(IEnumerable<XElement> fields, TableMetaData tableMeta, Dictionary<string, TableMetaData> tables, TableMetaData oldTableMeta, bool insert = true)
        {
            foreach (var field in fields)
            {
                // The FRS_ID attribute must be present and must be a key of tableMeta.Fields, or
                // this lookup fails.
                var fieldMeta = tableMeta.Fields[field.Attribute("FRS_ID").Value];
                var correctType = FieldType.Default;
                var correctTypesOfRelatedFields = new Dictionary<string, FieldType>();
                // An insert always goes through correction, because there is no earlier type to
                // compare with.
                if (insert)
                {
                    // correct field type either needn't to be changed - the field is not link or currency, or it was succesfully found
                    if (TryGetCorrectFieldType(fieldMeta, tableMeta, tables, out correctType, out correctTypesOfRelatedFields))
                    {
                        SetFieldType(field, correctType, insert);

                        foreach (var relatedField in correctTypesOfRelatedFields)
                        {
                            // Related fields are looked up only in the same sequence, so a related
                            // field listed among inserts is not changed while updates are
                            // processed, and the reverse.
                            var fieldElement = fields.FirstOrDefault(f => string.Equals(f.Attribute("FRS_ID").Value, relatedField.Key));
                            if (fieldElement != null)
                            {
                                // relatedField.Key is relative to the same table too
                                SetFieldType(fieldElement, relatedField.Value, insert);
                            }
                        }
                    }
                }
                else if (oldTableMeta != null && oldTableMeta.Fields.ContainsKey(fieldMeta.FieldName) && fieldMeta.FieldType != oldTableMeta.Fields[fieldMeta.FieldName].FieldType)
                {
                    // Reached only for updated fields that exist in oldTableMeta by FieldName and
                    // whose FieldType changed, e.g. String in the old metadata and something else
                    // in the patched one.
                    if (TryGetCorrectFieldType(fieldMeta, tableMeta, tables, out correctType, out correctTypesOfRelatedFields))
                    {
                        // Update XML holds the new values under the field's Updates child, so the
                        // type is written there rather than on the Field element.
                        SetFieldType(field.XPathSelectElement("./Updates/."), correctType, insert);

                        foreach (var relatedField in correctTypesOfRelatedFields)
                        {
                            var fieldElement = fields.FirstOrDefault(f => string.Equals(f.Attribute("FRS_ID").Value, relatedField.Key));
                            if (fieldElement != null)
                            {
                                // relatedField.Key is relative to the same table too
                                SetFieldType(fieldElement.XPathSelectElement("./Updates/."), relatedField.Value, insert);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the type in one of two shapes. Insert form is &lt;FieldType
        /// CLR_Type="..."&gt;Name&lt;/FieldType&gt;. Update form is &lt;FieldType
        /// CLR_Type="..."&gt;&lt;First&gt;Name&lt;/First&gt;&lt;/FieldType&gt;. Either way the
        /// value is the enum member name from ToString.
        /// </summary>
        private void SetFieldType(XElement field, FieldType newFieldType, bool insert = true)
        {
            // An existing FieldType element is overwritten in place rather than duplicated.
            var currentFieldTypeElement = field.Element("FieldType");
            if (currentFieldTypeElement == null)
            {
                if (insert)
                {
                    field.Add(new XElement("FieldType", new XAttribute("CLR_Type", typeof(FieldType).FullName), newFieldType.ToString()));
                }
                else
                {
                    // The new value sits in a "First" child, the same shape the update branch
                    // below overwrites.
                    field.Add(new XElement("FieldType",
                                           new XAttribute("CLR_Type", typeof(FieldType).FullName),
                                           new XElement("First", newFieldType.ToString())
                                          ));
                }
            }
            else
            {
                if (insert)
                {
                    currentFieldTypeElement.Value = newFieldType.ToString();
                }
                else
                {
                    // Assumes an existing update-form FieldType already has a First child.
                    currentFieldTypeElement.Element("First").Value = newFieldType.ToString();
                }
            }
        }

        /// <summary>
        /// A field counts as a link part if it carries Link metadata. Otherwise it needs a string
        /// data type, or a table in ObjectsToSkipDataTypeVerificationForLinkFields, and then the
        /// whole trio must exist: root, root_RecID and root_Category. The trio is found first
        /// through another field's Link refs and then by naming convention.
        /// </summary>
        private bool IsLinkField(IFieldMetaData fieldMeta, ITableMetaData tableMeta)
        {
            var isLink = false;
            
            // Explicit Link metadata is enough on its own, with no check on companion fields.
            if (fieldMeta.Link != null)
            {
                isLink = true;
            }
            else if (fieldMeta.DataType.IsStringType() || ObjectsToSkipDataTypeVerificationForLinkFields.Any(tr => tr.Equals(tableMeta.TableRef, StringComparison.Ordinal)))
            {
                // The link-carrying fields of the table are where the RecID and Category refs are
                // declared.
                var fieldsWithLinks = tableMeta.Fields.Values.Where(f => f.Link != null);
                // For "Owner_RecID" with no field pointing at it, RemoveSuffix gives root "Owner",
                // and the result is true only if "Owner" and "Owner_Category" both exist.
                if (fieldMeta.FieldName.EndsWith(RECID_SUFFIX, StringComparison.Ordinal))
                {
                    var linkField = fieldsWithLinks.FirstOrDefault(f => f.Link.LinkIdFieldRef == fieldMeta.FieldName);
                    if (linkField != null)
                    {
                        // The link field itself exists, so only its declared category field still
                        // has to be present.
                        isLink = tableMeta.Fields.ContainsKey(linkField.Link.LinkCategoryFieldRef);
                    }
                    else
                    {                        
                        string rootFieldName = RemoveSuffix(fieldMeta.FieldName, RECID_SUFFIX);
                        string categoryFieldName = rootFieldName + CATEGORY_SUFFIX;
                        isLink = tableMeta.Fields.ContainsKey(rootFieldName) && tableMeta.Fields.ContainsKey(categoryFieldName);
                    }
                }
                else if (fieldMeta.FieldName.EndsWith(CATEGORY_SUFFIX, StringComparison.Ordinal))
                {
                    var linkField = fieldsWithLinks.FirstOrDefault(f => f.Link.LinkCategoryFieldRef == fieldMeta.FieldName);
                    if (linkField != null)
                    {
                        isLink = tableMeta.Fields.ContainsKey(linkField.Link.LinkIdFieldRef);
                    }
                    else
                    {
                        string rootFieldName = RemoveSuffix(fieldMeta.FieldName, CATEGORY_SUFFIX);
                        string idFieldName = rootFieldName + RECID_SUFFIX;
                        isLink = tableMeta.Fields.ContainsKey(rootFieldName) && tableMeta.Fields.ContainsKey(idFieldName);
                    }
                }
                else
                {
                    // A plain root name may be referenced as either the id or the category of some
                    // link. The id match is tried first.
                    var primaryLinkField = fieldsWithLinks.FirstOrDefault(f => f.Link.LinkIdFieldRef == fieldMeta.FieldName)
                                           ?? fieldsWithLinks.FirstOrDefault(f => f.Link.LinkCategoryFieldRef == fieldMeta.FieldName);
                    if (primaryLinkField != null)
                    {
                        isLink = tableMeta.Fields.ContainsKey(primaryLinkField.Link.LinkIdFieldRef) && tableMeta.Fields.ContainsKey(primaryLinkField.Link.LinkCategoryFieldRef);
                    }
                    else
                    {
                        // With no declared link, e.g. "Owner" needs both "Owner_RecID" and
                        // "Owner_Category" in the table.
                        var fieldName = fieldMeta.FieldName;
                        string recIdFieldName = fieldName + RECID_SUFFIX;
                        string categoryFieldName = fieldName + CATEGORY_SUFFIX;
                        isLink = tableMeta.Fields.ContainsKey(recIdFieldName) && tableMeta.Fields.ContainsKey(categoryFieldName);
                    }
                }
            }

            return isLink;
        }

        /// <summary>
        /// Recognises the three parts of a currency group. The first is a Currency-typed amount
        /// field whose currency code field and code-valid field exist, with the code field listed
        /// in ValidatedFields. The other two are a "_Currency" field and a "_CurrencyValid" field,
        /// each checked back against its Currency-typed root.
        /// </summary>
        private static bool IsCurrencyField(IFieldMetaData fieldMeta, ITableMetaData tableMeta)
        {
            bool isCurrency = false;
            // Names come from GetCurrencyCodeFieldName and GetCurrencyCodeValidFieldName, not from
            // the suffix constants.
            if (fieldMeta.DataType == DBDataType.Currency && tableMeta.Fields.ContainsKey(fieldMeta.GetCurrencyCodeFieldName()) &&
                tableMeta.Fields.ContainsKey(fieldMeta.GetCurrencyCodeValidFieldName()) &&
                tableMeta.ValidatedFields.ContainsKey(fieldMeta.GetCurrencyCodeFieldName()))
            {
                isCurrency = true;
            }
            else if (fieldMeta.FieldName.EndsWith(CURRENCY_SUFFIX, StringComparison.Ordinal))
            {
                // For "Price_Currency", the root "Price" must be Currency-typed, its code-valid
                // field must exist, and "Price_Currency" itself must be in ValidatedFields.
                IFieldMetaData currencyField;
                tableMeta.Fields.TryGetValue(RemoveSuffix(fieldMeta.FieldName, CURRENCY_SUFFIX), out currencyField);
                isCurrency = currencyField != null && currencyField.DataType == DBDataType.Currency && tableMeta.Fields.ContainsKey(currencyField.GetCurrencyCodeValidFieldName()) &&
                             tableMeta.ValidatedFields.ContainsKey(fieldMeta.FieldName);
            }
            else if (fieldMeta.FieldName.EndsWith(CURRENCYVALID_SUFFIX, StringComparison.Ordinal))
            {
                // For "Price_CurrencyValid", the root "Price" must be Currency-typed, and its
                // currency code field must exist and be validated.
                IFieldMetaData currencyField;
                tableMeta.Fields.TryGetValue(RemoveSuffix(fieldMeta.FieldName, CURRENCYVALID_SUFFIX), out currencyField);
                isCurrency = currencyField != null && currencyField.DataType == DBDataType.Currency && tableMeta.Fields.ContainsKey(currencyField.GetCurrencyCodeFieldName()) &&
                             tableMeta.ValidatedFields.ContainsKey(currencyField.GetCurrencyCodeFieldName());
            }

            return isCurrency;
        }

        /// <summary>
        /// A DateTime or Time field is a time zone pair member if a lowercase "_timezone" companion
        /// exists, e.g. "Start" with "Start_timezone". The companion itself matches when its root
        /// has one of those two types.
        /// </summary>
        private static bool IsTimeZoneField(IFieldMetaData fieldMeta, ITableMetaData tableMeta)
        {
            bool isTimeZone = false;
            // The companion's own data type is not checked here.
            if ((fieldMeta.DataType == DBDataType.DateTime || fieldMeta.DataType == DBDataType.Time) && tableMeta.Fields.ContainsKey(fieldMeta.FieldName + TIMEZONE_SUFFIX))
            {
                isTimeZone = true;
            }
            else if (fieldMeta.FieldName.EndsWith(TIMEZONE_SUFFIX, StringComparison.Ordinal))
            {
                // A "_TimeZone" suffix in any other case does not match, because the comparison is
                // ordinal.
                IFieldMetaData timeZoneField;
                tableMeta.Fields.TryGetValue(RemoveSuffix(fieldMeta.FieldName, TIMEZONE_SUFFIX), out timeZoneField);
                isTimeZone = timeZoneField != null && (timeZoneField.DataType == DBDataType.DateTime || timeZoneField.DataType == DBDataType.Time);
            }

            return isTimeZone;
        }

        private static bool IsValidatedField(IFieldMetaData fieldMeta, ITableMetaData tableMeta)
        {
            return IsValidatedField(fieldMeta.FieldName, tableMeta);
        }

        /// <summary>
        /// True for a ValidatedFields entry whose ValidatedIdFieldRef field exists, for a "_Valid"
        /// field whose root is validated, or for a currency "_CurrencyValid" field whose
        /// Currency-typed root has a validated currency code field.
        /// </summary>
        private static bool IsValidatedField(string fieldName, ITableMetaData tableMeta)
        {
            bool isValidated = false;
            IValidatedFieldMetaData validatedField;
            if (tableMeta.ValidatedFields.TryGetValue(fieldName, out validatedField)
                && tableMeta.Fields.ContainsKey(validatedField.ValidatedIdFieldRef))
            {
                isValidated = true;
            }
            else if (fieldName.EndsWith(VALID_SUFFIX, StringComparison.Ordinal))
            {
                // "Price_CurrencyValid" does not reach this branch, since it ends in "yValid"
                // rather than "_Valid". It falls through to the next check.
                isValidated = tableMeta.ValidatedFields.ContainsKey(RemoveSuffix(fieldName, VALID_SUFFIX));
            }
            else if (fieldName.EndsWith(CURRENCYVALID_SUFFIX, StringComparison.Ordinal))
            {
                // A missing root leaves currencyField null, and the result is false.
                IFieldMetaData currencyField;
                tableMeta.Fields.TryGetValue(RemoveSuffix(fieldName, CURRENCYVALID_SUFFIX), out currencyField);
                isValidated = currencyField != null && currencyField.DataType == DBDataType.Currency && tableMeta.ValidatedFields.ContainsKey(currencyField.GetCurrencyCodeFieldName());
            }
            return isValidated;
        }

        /// <summary>
        /// Callers check EndsWith before calling, so IndexOf always finds the suffix. Blank input
        /// is returned unchanged.
        /// </summary>
        private static string RemoveSuffix(string fieldName, string suffix)
        {
            if (!string.IsNullOrWhiteSpace(fieldName) && !string.IsNullOrWhiteSpace(suffix))
            {
                // Cuts at the first occurrence, not necessarily the trailing one, e.g.
                // "A_Valid_Valid" with "_Valid" gives "A".
                return fieldName.Substring(0, fieldName.IndexOf(suffix, StringComparison.Ordinal));
            }
            return fieldName;
        }
    }
}
