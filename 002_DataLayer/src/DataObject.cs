/*
 * Holds one record's field values as loaded into a DataModel, with its table ref, object type and
 * id, plus a parallel PureValues map of pre-substitution values. Static helpers read a record's id
 * and field values out of a query Record. SetValuesToPureValues writes pure values back over
 * Values. For translated validation lists, it replaces validated display values by querying the
 * validation table with the stored validated id.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using SaaS.Shared;

using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using IObjectWithId = JsonReadWrite.IObjectWithId;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    public class DataObject
    {
        public ObjectType ObjectType;
        public string TableRef;
        public string RecordId;
        public SerializableDictionary<string, object> Values = new SerializableDictionary<string, object>();
        public SerializableDictionary<string, object> PureValues = new SerializableDictionary<string, object>();

        /// <summary>
        /// Marked obsolete as an error, so code calling it directly does not compile and only
        /// reflection-based construction reaches it.
        /// </summary>
        [Obsolete(@"The parameterless constructor is intended to be used only by ObjectConverter to deserialize JSON. Otherwise use DataObject(ITableMetaData tableMeta) instead.", true)]
        public DataObject()
        { }

        public DataObject(ITableMetaData tableMeta)
        {
            if (tableMeta == null) throw new ArgumentNullException(nameof(tableMeta));

            ObjectType = tableMeta.ObjectType;
            TableRef = tableMeta.TableRef;
        }

        /// <summary>
        /// Returns the primary key value as a string, or null when the key is null.
        /// </summary>
        public static string FetchRecordId(Record r, ObjectTable table)
        {
            ObjectDataValue odv = r.of[table, table.Table.PrimaryKeyFieldRef];
            if (!odv.IsNull())   
            {
                return odv.GetString();
            }
            return null;
        }

        /// <summary>
        /// Keyed by field name with no alias or deduplication, so ToDictionary throws if two fields
        /// share a name.
        /// </summary>
        public static SerializableDictionary<string, object> FetchObjectValues(Record r, ObjectTable table)
        {
            return new SerializableDictionary<string, object>(
                table.Fields.Values.ToDictionary(of => of.Field.FieldName, of => r.of[of].GetValue()));
        }

        /// <summary>
        /// Reads the display value of the row whose RecId equals validatedRecId; no row gives null,
        /// while more than one row or any other query failure is rethrown as an ambiguity
        /// DataModelException.
        /// </summary>
        private static object GetPureValidationValue(IValidationListDefinition validationMeta, string validatedRecId, ISessionContext ctx)
        {
            ITableMetaData validationTable = Meta.Readonly.Get<ITableMetaData>(validationMeta.TableRef, ctx);

            using (Connection conn = new Connection(ctx))
            using (Query query = new Query(Meta.WebForms.Get(ctx)) { Connection = conn })
            {
                query.AddTable(new Table(validationTable.TableName));
                query.AddField(validationMeta.DisplayValue.FieldRef);
                query.AddWhere(r => r.tf["RecId"] == validatedRecId);

                try
                {
                    return query.Select(r => r.tf[validationMeta.DisplayValue.FieldRef].GetValue()).SingleOrDefault();
                }
                catch (Exception ex)
                {
                    throw new DataModelException(S._E($@"Ambiguous value {validationMeta.DisplayValue.FieldRef} in validation list {validationMeta.Name}."), ex);
                }
            }
        }

        public void SetValuesToPureValues(ISessionContext ctx)
        {
            // In the default language pack the method changes nothing.
            if (ctx.IsDefaultLanguagePack())
                return;

            ITableMetaData thisTable = Meta.Readonly.Get<ITableMetaData>(TableRef, ctx);

            // Non-null pure values overwrite the shown values, but only for keys already in
            // Values.
            foreach (var pureValue in PureValues.Where(pv => Values.ContainsKey(pv.Key) && pv.Value != null))
            {
                Values[pureValue.Key] = pureValue.Value;
            }

            // Validated fields without a pure value are translated back by querying their list.
            // The validated id is trimmed and blank ids are skipped, lists not flagged Translated
            // keep their value, and each replaced field costs one database query.
            foreach (var vfList in thisTable.ValidatedFields.Where(kvp => !PureValues.ContainsKey(kvp.Key) && Values.ContainsKey(kvp.Key)))
            {
                if (Values.TryGetValue(vfList.Value.ValidatedIdFieldRef, out object validatedRecId))
                {
                    if (validatedRecId != null)
                    {
                        string validatedRecIdString = validatedRecId.ToString().Trim();
                        if (!string.IsNullOrEmpty(validatedRecIdString))
                        {
                            IValidationListDefinition listValidation = Meta.Readonly.Get<IValidationListDefinition>(vfList.Value.ValidatorRef, ctx);
                            if (listValidation != null && listValidation.Translated)
                            {
                                Values[vfList.Key] = GetPureValidationValue(listValidation, validatedRecIdString, ctx);
                            }
                        }
                    }
                }
            }
        }
    }
}
