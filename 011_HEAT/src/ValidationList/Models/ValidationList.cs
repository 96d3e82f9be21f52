/*
 * Builds the query for one validation list and then reads stored, display and price values from
 * each returned record. MakeQuery must run first on the same instance, because it stores the table
 * key, the chosen field names and whether a Price column exists in instance fields that Display,
 * Value and Price read. Reusing an instance for a second definition overwrites that state.
 */
using System;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ValidationList.Models
{
    public class ValidationList
    {
        private const string PriceField = "Price";

        private readonly ISessionContext sessionContext;
        private string tableKey;
        private string storeField;
        private string displayField;
        private bool hasPrice;

        public ValidationList(ISessionContext sessionContext)
        {
            this.sessionContext = sessionContext;
        }

        /// <summary>
        /// Precondition: definition must not be null. The context argument wins over the
        /// constructor's session when both are given.
        /// </summary>
        public ObjectQuery MakeQuery(string recId, IConnection connection, SCValidationListDef definition, string searchText, ISessionContext context)
        {
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));

            var query = new ObjectQuery(context ?? sessionContext) { Connection = connection };
            var table = query.AddTable(definition.TableRef);
            // The store field falls back to RecId, and the display field falls back to the store
            // field.
            tableKey = table.TableKey;
            storeField = definition.StoreValue?.FieldRef ?? "RecId";
            displayField = definition.DisplayValue?.FieldRef ?? storeField;

            query.AddField(tableKey, "RecId");
            query.AddField(tableKey, storeField);
            // The display field is added only when it differs, so the same column is not selected
            // twice.
            if (displayField != storeField)
                query.AddField(tableKey, displayField);

            var tableMeta = Meta.Readonly.Get<ITableMetaData>(definition.TableRef, context ?? sessionContext);
            // The price column is selected only when the list's table defines a field named Price.
            hasPrice = tableMeta != null && tableMeta.Fields.ContainsKey(PriceField);
            if (hasPrice)
                query.AddField(tableKey, PriceField);

            // The key is copied to a local so the filter lambdas below capture a fixed value
            // rather than the instance field.
            var key = tableKey;
            if (!string.IsNullOrEmpty(recId))
                query.AddWhere(r => r.of[key, "RecId"] == recId);
            if (definition.QueryNameValue != null)
            {
                // Constraints with a blank field name are skipped; each remaining one adds its own
                // equality condition on that field.
                foreach (var constraint in definition.QueryNameValue.Where(c => !string.IsNullOrEmpty(c.queryFieldName)))
                {
                    var field = constraint.queryFieldName;
                    var value = constraint.value;
                    query.AddWhere(r => r.of[key, field] == value);
                }
            }
            if (!string.IsNullOrEmpty(definition.SortField?.FieldRef))
            {
                var sortField = definition.SortField.FieldRef;
                query.AddOrderBy(r => r.of[key, sortField]);
            }
            return query;
        }

        public string Display(Record record)
        {
            return record.of[tableKey, displayField].GetString();
        }

        public string Value(Record record)
        {
            return record.of[tableKey, storeField].GetString();
        }

        public decimal Price(Record record, ISessionContext context)
        {
            if (!hasPrice)
                return 0m;
            var value = record.of[tableKey, PriceField].GetValue();
            // A null or database-null price reads as 0.
            return value == null || value is DBNull ? 0m : Convert.ToDecimal(value);
        }
    }
}
