/*
 * Builds query filters for staging table records: one that matches a given record's entity, and
 * one that limits which rows of a table are read.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using DataLayer;

namespace SaaS.WebUI.Staging
{
    public static partial class TableSpecificFunctions
    {
        public static Expression<Func<Record, bool>> EntityWhereClause(string table, IDictionary<string, object> record)
        {
            // Rules-override rows are matched on the pair TableRef and OverrideKey instead of a
            // single entity column.
            if (table == "Frs_def_rulesoverride")
            {
                // Both keys must be present in the record. A null value becomes a null string
                // through ?., and the comparison then uses null.
                var tableRef = record["TableRef"]?.ToString();
                var overrideKey = record["OverrideKey"]?.ToString();
                return r => r.tf["TableRef"] == tableRef && r.tf["OverrideKey"] == overrideKey;
            }

            var column = GetEntityColumn(table);
            // The column chosen by GetEntityColumn must also be a key of the record.
            var value = record[column]?.ToString();
            return r => r.tf[column] == value;
        }

        public static Expression<Func<Record, bool>> SelectAllRelevantWhereClause(string table)
        {
            if (table == "Frs_def_workflow_definition")
            {
                return r => r.tf["IsActive"] == true;
            }

            // Every table except workflow definitions, whose reads are limited to active rows,
            // gets null here.
            return null;
        }
    }
}
