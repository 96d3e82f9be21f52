/*
 * Turns a paged object query for a grid into the response sent to the browser.
 * GetClientObjectQueryResponse opens a connection, builds the paging query and syncs external
 * data, then writes the metadata once and one record per row. WriteMetadata and WriteRecord walk
 * the same filtered field list with a counter that advances twice for value-substituted fields, so
 * field names in the metadata line up with the keys in each row. Each cell value is converted to a
 * JSON-friendly object by its data type and, for encrypted text fields, decrypted with the table's
 * field key.
 */
#region including
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer;
using SaaS.WebUI.Account;
using SaaS.WebUI.Action;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.Services;
using GridData2 = SaaS.WebUI.Handlers.GridData2;
using SaaS.WebUI.Controllers.ISM;
using HEAT.WebUI;
using HEAT.WebUI.ClientObjectQuery;

#endregion

namespace SaaS.WebUI.ClientData.Extensions
{
    using ClientObjectQuery = HEAT.WebUI.ClientObjectQuery;

    /// <summary>
    /// Provides support for sending paged object query results to JavaScript in
    /// the newer format used by newer UI code.
    /// </summary>
    static public class GridData
    {
        /// <summary>
        /// Given a <see cref="GridData2">GridData</see> instance, produces a gridpanel
        /// response message.
        /// </summary>
        /// <param name="gridData">A grid data object containing all the information needed.</param>
        /// <param name="sessionContext"></param>
        /// <returns></returns>
        static public ClientObjectQuery.Response GetClientObjectQueryResponse(this GridData2 gridData, ISessionContext sessionContext)
        {
            ClientObjectQuery.Response response = new ClientObjectQuery.Response();

            using (var c = new Connection(sessionContext))
            using (PagingQuery query = gridData.BuildPagingQuery(c))
            {
                // A null query yields this empty response, with no metadata, total or data.
                if (query == null)
                {
                    return response;
                }

                // Runs only when a query exists, and before any row is read.
                gridData.SyncExternalDataIfNeeded(sessionContext, c);

                // Write the metadata information for this grid
                response.Total = (int) query.TotalRows;

                WriteMetadata(gridData, query, response, sessionContext);

                // Rows are enumerated inside both using blocks, while the connection is still
                // open.
                foreach (var row in query)
                {
                    WriteRecord(gridData, row, response, sessionContext);
                }
            }

            return response;
        }

        /// <summary>
        /// Transfers grid data metadata into the message to send to the browser.
        /// </summary>
        private static void WriteMetadata(GridData2 gridData, PagingQuery pagingQuery, ClientObjectQuery.Response response, ISessionContext sessionContext)
        {
            response.Metadata = new ClientObjectQuery.ResponseMetadata
            {
                Columns = new List<ClientObjectQuery.ColumnMetadata>(),
                OpenInNewTab = gridData.OpenInNewTab,
                TypeSelectorField = gridData.TypeSelectorField,
                PageSize = gridData._gridParams.PageSize,
            };

            // Position in the query's field list. It indexes pagingQuery.GetFieldType and names
            // the JS field, so it must advance exactly as the counter in WriteRecord and
            // WriteField does.
            int fieldIndex = 0;
            foreach (var field in gridData.GridQueryFields)
            {
                // Fields without a DataIndexMap entry are skipped and do not advance fieldIndex;
                // WriteRecord applies the same filter.
                if (gridData.DataIndexMap.ContainsKey(field.GetQueryName()))
                {
                    string fieldName = gridData.GetJsFieldName(field, fieldIndex);
                    string fieldType = gridData.TypeToJsType(pagingQuery.GetFieldType(fieldIndex));
                    // For a substituted value the first field carries the localized text and gets
                    // the model name with the _Localized suffix; the plain model name goes to the
                    // extra field added below.
                    string modelName = pagingQuery.IsValueSubstituted(field)
                        ? gridData.DataIndexMap[field.GetQueryName()] + "_Localized"
                        : gridData.DataIndexMap[field.GetQueryName()];
                    var fieldMeta = new ClientObjectQuery.FieldMetadata
                        {
                            FieldName = fieldName,
                            FieldType = fieldType,
                            ModelName = modelName
                        };
                    response.Metadata.Fields.Add(fieldMeta);

                    // Looks up the column definition whose Field is this query field; null when
                    // the grid defines no column for it.
                    var column = gridData.Columns.FirstOrDefault(cd => (cd.Field == field));

                    // maybe it is a feature section reference and columns are from another table instead?
                    if (column == null && pagingQuery.IsUnionQuery)
                    {
                        foreach (var cd in gridData.Columns)
                        {
                            // In a union query the column may hold a different ObjectField over
                            // the same underlying field; there is no break, so when several
                            // columns match, the last one wins.
                            if (field is ObjectField && cd.Field is ObjectField && ((ObjectField)field).Field == ((ObjectField)cd.Field).Field)
                            {
                                column = cd;
                            }
                        }
                    }

                    if (column != null)
                    {
                        IFieldMetaData fieldDef = gridData.GetField(column, sessionContext);
                        response.Metadata.Columns.Add(new ClientObjectQuery.ColumnMetadata
                            {
                                Index = gridData.Columns.FindIndex(delegate(GridData2.ColumnDef def)
                                    {
                                        return def == column;
                                    }),
                                FieldNameRef = fieldMeta.FieldName,
                                Header = column.Header,
                                Width = column.Width,
                                Groupable = column.GroupedBy,
                                Sortable = column.Sortable,
                                WordWrap = column.WordWrap,
                                Hidden = column.Hidden,
                                Renderer = column.ColumnRenderer,
                                Type = DBDataTypeConversion.DBTypeToJavaScriptType(fieldDef.DataType, fieldDef.Scale),
                                Format = fieldDef.Scale.ToString(),
                                IsValidated = SaaS.WebUI.ClientData.ClientObjectQuery.GetFieldFilterType(fieldDef) == "list", //API mapping needs detailed info on field list element but grid info has it
                                StyleExpression = column.StyleExpression != null ? column.StyleExpression.ToString() : null
                            });
                    }

                    // Example: fields A (substituted) and B give A_Localized at index 0, A at
                    // index 1 and B at index 2, matching the keys WriteField writes for each row.
                    if (pagingQuery.IsValueSubstituted(field))
                    {
                        fieldIndex++;
                        fieldName = gridData.GetJsFieldName(field, fieldIndex);
                        response.Metadata.Fields.Add(new ClientObjectQuery.FieldMetadata
                            {
                                FieldName = fieldName,
                                FieldType = fieldType,
                                ModelName = gridData.DataIndexMap[field.GetQueryName()]
                            });
                    }

                    fieldIndex++;
                }


            }

            // Order columns by index
            response.Metadata.Columns = response.Metadata.Columns.OrderBy(column =>
                column.Index).ToList();

            // Each sorter names a model name, which is mapped to the JS field name of the first
            // field with that ModelName; First throws when no field has it.
            response.Metadata.Sorters = gridData.SortFields.Select(sorter => new ClientObjectQuery.Sorter
            {
                Field = response.Metadata.Fields.First(field => field.ModelName == sorter.Field).FieldName,
                Direction = sorter.Direction
            }).ToList();

            // Runs after the columns are sorted and the sorters set, so it sees the finished
            // metadata.
            response.Metadata.UpdateHash();
        }


        /// <summary>
        /// Builds one row dictionary keyed by the same JS field names as the metadata and appends
        /// it to response.Data.
        /// </summary>
        private static void WriteRecord(GridData2 gridData, Record input, ClientObjectQuery.Response response, ISessionContext sessionContext)
        {
            var output = new Dictionary<string, object>();

            // Same DataIndexMap filter as WriteMetadata, so skipped fields use no index.
            var gridFields = gridData.GridQueryFields.Where(f => gridData.DataIndexMap.ContainsKey(f.GetQueryName()));

            int i = 0;
            foreach (var field in gridFields)
            {
                // WriteField may advance i itself for a substituted value, and the ++i below then
                // moves past that extra slot. For A (substituted) and B, WriteField writes indexes
                // 0 and 1 and leaves i at 1, and the loop makes it 2 for B.
                WriteField(gridData, input, field, ref i, output, sessionContext);
                ++i;
            }

            response.Data.Add(output);
        }

        private static void WriteField(GridData2 gridData, Record record, QueryField field, ref int fieldNumberInOrder, IDictionary<string, object> output, ISessionContext sessionContext)
        {
            string fieldName = gridData.GetJsFieldName(field, fieldNumberInOrder);
            // Any failure while converting or decrypting, including an unhandled data type, stores
            // null for this field instead of failing the whole row.
            try
            {
                var value = PagingQueryValueToJson(record.of[field]);
                value = AdjustIfNeeded(value, field, sessionContext);
                output.Add(fieldName, value);

            }
            catch (Exception)
            {
                output.Add(fieldName, null);
            }

            // The primary key holds the substituted value from record.of. The raw value from
            // record.original_of goes under the next index, which is also advanced for the caller
            // through the ref parameter.
            if (record.of.IsValueSubstituted(field))
            {
                // if there is "localized" value for a datavalue, set it to a second column of the grid
                string secondaryFieldName = GridData2.GetStandardFieldMappingName(++fieldNumberInOrder);
                output.Add(secondaryFieldName, record.original_of[field].GetValue());
            }
        }

        /// <summary>
        /// Chooses the .NET value from the field's declared DBDataType; when there is no field
        /// definition it falls back to the runtime field type.
        /// </summary>
        private static object PagingQueryValueToJson(ObjectDataValue v)
        {
            object result;

            IFieldMetaData fieldDef = v.GetFieldDef();
            if (fieldDef != null)
            {
                switch (fieldDef.DataType)
                {
                    // using string value here so that grid can handle those users exist which don't have valid format in their culture (beside InfoFmt)
                    case DBDataType.Text:
                    case DBDataType.CustomText:
                    case DBDataType.BigText:
                    case DBDataType.ExtraLongText:
                    case DBDataType.MediumText:
                    case DBDataType.MediumChar:
                    case DBDataType.ExtendedText:
                    case DBDataType.XmlDescriptor:
                    case DBDataType.HTMLText:
                    case DBDataType.HTMLEscaped:
                    case DBDataType.CSSText:
                    case DBDataType.HTMLAttribute:
                    case DBDataType.EncryptedText:
                    case DBDataType.LocalizedText:
                        result = v.GetString();
                        break;

                    // in this cases, DBDataValue will know the date format, so we just return DateTime instance
                    case DBDataType.GlobalDate:
                    case DBDataType.GlobalDateTime:
                    case DBDataType.DateTime:
                    case DBDataType.GlobalDateTimeZone:
                    case DBDataType.GlobalTime:
                    case DBDataType.LocalDate:
                        result = v.FetchDateTime();
                        break;

                    case DBDataType.Bool:
                    case DBDataType.Boolean:
                        result = v.FetchBool();
                        break;

                    case DBDataType.Int32:
                    case DBDataType.Integer:
                        result = v.FetchInt();
                        break;

                    case DBDataType.Int16:
                        result = v.FetchShort();
                        break;

                    case DBDataType.Double:
                    case DBDataType.Money:
                    case DBDataType.Number:
                    case DBDataType.Decimal:
                        // Double, money and number types all come back as decimal.
                        result = v.FetchDecimal();
                        break;

                    case DBDataType.Byte:
                        result = v.FetchByte();
                        break;

                    case DBDataType.Int64:
                        result = v.FetchLong();
                        break;

                    case DBDataType.Image:
                    case DBDataType.Binary:
                    case DBDataType.Link:
                        // Image, binary and link values are passed through unchanged.
                        result = v.GetValue();
                        break;

                    default:
                        // Any other type throws; WriteField catches this and writes null.
                        throw new Exception(DataLayer.S._S("invalid FieldType value"));
                }
            }
            else
            {
                // Without a field definition, DateTime values stay objects, and a Currency value
                // is returned as is only when it really is a Currency; anything else becomes its
                // string form.
                if (v.GetFieldType() == typeof(DateTime))
                {
                    result = v.GetValue();
                }
                else if (v.GetFieldType() == typeof(Currency))
                {
                    object val = v.GetValue();
                    if (val is Currency)
                    {
                        return val;
                    }
                    else
                    {
                        result = v.GetString();
                    }
                }
                else
                {
                    result = v.GetString();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the value unchanged unless the field is an ObjectField of type EncryptedText
        /// holding a non-empty string; in that case it is decrypted with the key chosen by the
        /// table's encryption rule.
        /// </summary>
        private static object AdjustIfNeeded(object value, QueryField f, ISessionContext sessionContext)
        {
            if (!(f is ObjectField))
                return value;
            ObjectField of = (ObjectField)f;
            if (of.Field.DataType != DBDataType.EncryptedText)
                return value;

            // was loaded by encrypted field, try to reveal it
            var currentValue = value as string;
            if (string.IsNullOrEmpty(currentValue))
                return value;

            // The rule is looked up by field name in the owning table's FieldsEncryption map, and
            // the key is resolved for the current session.
            var key = SymmetricKey.GetByEncryptionKeyFieldEncryptionRule(of.ObjectTable.Table.FieldsEncryption[of.Field.FieldName], sessionContext);
            value = SecuredField.DecryptString(currentValue, key);
            return value;
        }
    }
}
