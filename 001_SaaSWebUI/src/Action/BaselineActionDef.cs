/*
 * Builds a baseline snapshot of a record. Execute finds the baseline definition for the record's
 * table and collects text rows of the named fields, for the record and for the records reached
 * through the definition's relationships. It numbers the baseline per record and fills its header
 * from the session and from the action's parameters. It then writes the header and the
 * deduplicated field rows through the transaction's connection. ParseExpressions stores parsed
 * parameter expressions, which Execute uses before it falls back to parsing the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.ConfigurationManagement;
using IRel2MetaData = MetaDataDefinition.Revisions.R1.ReadOnly.IRel2MetaData;

namespace SaaS.WebUI.Action
{
    public class BaselineActionDef : SystemActionDef
    {
        // Takes a baseline of the record (a CI): a Frs_Baseline row of it with its next number and, in FRS_BaseLine_<table>,
        // one row a field that its baseline definition (Frs_def_Baselinedef) names, for the record and for its related items
        // of the definition's relationships (BaseLineComparison and CMHelper read them back). A parameter of the action sets
        // the Frs_Baseline field of its name (say Name).
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            var op = transaction.Ops[recId];
            var definitions = new BSLDefController();
            definitions.LoadBSLMetaData(transaction.SessionContext);
            List<BSLItemDef> items = definitions.GetBSLItemDefs();
            // Only the first definition whose TableRef matches the record's table, ignoring case,
            // is used.
            BSLItemDef def = items.Find(d => string.Equals(d.TableRef, op.Table.TableRef, StringComparison.OrdinalIgnoreCase));
            // With no definition, or one with no fields, the action throws before anything is
            // written.
            if (def == null || def.BSLFieldsDef.Count == 0)
            {
                throw new ActionException(S._E("No baseline is defined for {0}.", op.Table.TableRef));
            }

            // Each row is {table ref, record id, field name, value as text}; the record's own rows
            // come first, which matters for the deduplication further down.
            var rows = def.BSLFieldsDef.Select(f => new[] { op.Table.TableRef, recId, f.Name, Text(transaction.GetCurrentValue(recId, f.Name)) }).ToList();
            foreach (BSLRelationshipDef relation in def.BSLRelationsDef)
            {
                BSLItemDef relatedDef = items.Find(d => string.Equals(d.TableRef, relation.Name, StringComparison.OrdinalIgnoreCase));
                // A relationship is skipped when it has no baseline definition of its own, because
                // the null check sits inside the filter. Otherwise every Rel2 whose TableRefThere
                // is a prefix of the relationship's name is followed.
                foreach (IRel2MetaData rel2 in op.Table.Rel2.Values.Where(r => relatedDef != null && relation.Name.StartsWith(r.TableRefThere, StringComparison.OrdinalIgnoreCase)))
                {
                    // For a Rel2 to a group ref ending in "#", the rest of the relationship name
                    // is added as a qualifier. For example, HereName "Links", TableRefThere
                    // "Config#" and relationship "Config#Server" give "Links:Server".
                    rows.AddRange(RelatedRows(transaction, op.Table.TableName + "#", recId, rel2.HereName + (rel2.TableRefThere.EndsWith("#") ? ":" + relation.Name.Substring(rel2.TableRefThere.Length) : ""), relatedDef));
                }
            }

            var baseline = new Dictionary<string, object> { { "RecId", ODB.NewGuid(transaction.SessionContext.ApplicationID()) } };
            var numbers = new Query { Connection = transaction.GetConnection() };
            numbers.AddTable("Frs_Baseline");
            numbers.AddFields("BaselineID");
            numbers.AddWhere(r => r.tf["ParentLink_RecID"] == (DataValue)recId);
            // Next number per record: the highest existing BaselineID plus one, with null IDs
            // counted as 0. No earlier baselines give 1; existing 1, 2 and 5 give 6.
            baseline["BaselineID"] = numbers.Select(r => r.tf["BaselineID"].FetchDecimal() ?? 0m).DefaultIfEmpty(0m).Max() + 1;
            baseline["ParentLink_RecID"] = recId;
            baseline["ParentLink_Category"] = op.Table.TableName;
            baseline["CreatedBy"] = baseline["LastModBy"] = transaction.SessionContext.LoginID();
            baseline["CreatedDateTime"] = baseline["LastModDateTime"] = DateTime.UtcNow;
            // A missing parameter list means no parameters. A parameter whose name matches a
            // header key set above, such as CreatedBy, overwrites that value.
            foreach (BaselineParameter parameter in ((BaselineActionMetaData)ActionDef).baselineParameters ?? new List<BaselineParameter>())
            {
                // An unparsed parameter is parsed here with no other table and no detailed
                // validation; its type defaults to "string".
                ExpressionMetaData expression = parameter.Expression ?? ParseExpressionText(parameter.ExpressionText, parameter.ParameterType ?? "string", op.Table.TableRef, null, false, transaction.SessionContext);
                baseline[parameter.Parameter] = expression == null ? null : transaction.EvalExpression(recId, expression, (IFieldResolver)null, actionId: ActionDef.Id, actionObjectType: op.Table.TableRef);
            }

            // The header row goes in first, so that the field rows can link to its RecId.
            Write(transaction, "Frs_Baseline", baseline);
            // Rows are deduplicated by object id and field name, keeping the first. The record's
            // own values win, and a related record reached through two relationships is stored
            // only once.
            foreach (string[] row in rows.GroupBy(r => r[1] + "|" + r[2]).Select(g => g.First()))
            {
                Write(transaction, "FRS_BaseLine_" + op.Table.TableName, new Dictionary<string, object> { { "BaselineLink_RecID", baseline["RecId"] }, { "ObjectRef", row[0] }, { "ObjectId", row[1] }, { "FieldName", row[2] }, { "FieldValue", row[3] } });
            }
        }

        // The rows {object ref, object id, field, value} of the records related to the record through a relationship.
        private static IEnumerable<string[]> RelatedRows(ObjectTransaction transaction, string tableRef, string recId, string rel2Specifier, BSLItemDef relatedDef)
        {
            var query = new ObjectQuery(transaction.SessionContext) { Connection = transaction.GetConnection() };
            ObjectTable main = query.AddTable(tableRef);
            ObjectTable related = query.AddRel2Table(null, rel2Specifier, main, QueryJoinKind.Inner);
            // The primary key is always fetched, so each row carries the related record's id;
            // Distinct drops the key if it is also a baseline field.
            query.AddFields(related.TableKey, new[] { related.Table.PrimaryKeyFieldRef }.Concat(relatedDef.BSLFieldsDef.Select(f => f.Name)).Distinct().ToArray());
            query.AddWhere(r => r.of[main, main.Table.PrimaryKeyFieldRef] == recId);
            // The inner ToList runs the query when the method is called; SelectMany then only
            // flattens the per-record lists of rows.
            return query.Select(r => relatedDef.BSLFieldsDef.Select(f => new[] { related.Table.TableRef, r.of[related, related.Table.PrimaryKeyFieldRef].GetString(), f.Name,
                r.of[related, f.Name].IsNull() ? null : Text(r.of[related, f.Name].GetValue()) }).ToList()).ToList().SelectMany(l => l);
        }

        /// <summary>
        /// Null and DBNull become null; other values use invariant formatting, so 1.5m is always
        /// "1.5" whatever the session's culture.
        /// </summary>
        private static string Text(object value) => value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// One insert per call, with every dictionary key used as a column of the table.
        /// </summary>
        private static void Write(ObjectTransaction transaction, string table, Dictionary<string, object> values)
        {
            using (var insert = new Insert(table) { Connection = transaction.GetConnection() })
            {
                foreach (var value in values)
                {
                    insert.SetValue(value.Key, value.Value);
                }
                insert.Execute();
            }
        }

        public override void ParseExpressions(string tableRef, string otherTableRef, bool doDetailedValidation, ISessionContext sessionContext)
        {
            foreach (BaselineParameter parameter in ((BaselineActionMetaData)ActionDef).baselineParameters ?? new List<BaselineParameter>())
            {
                // Stored on each parameter, so Execute finds the parsed expression and does not
                // parse it again.
                parameter.Expression = ParseExpressionText(parameter.ExpressionText, parameter.ParameterType ?? "string", tableRef, otherTableRef, doDetailedValidation, sessionContext);
            }
        }
    }
}
