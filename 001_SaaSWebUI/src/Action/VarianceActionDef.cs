/*
 * Compares a configuration item with its newest baseline and stores the result. It picks the
 * baseline linked to the record that has the highest BaselineID, and throws ActionException if
 * there is none. It then inserts a new variance row, followed by one row per difference that
 * CMHelper.GetVariance returns. Write runs every insert on the transaction's connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceHelpers.ConfigurationManagement;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    public class VarianceActionDef : SystemActionDef
    {
        // Runs the variance of the record (a CI) against its latest baseline: a Frs_data_Variance row of it (which
        // ConfigurationManagementService.GetVarianceList lists) and, in FRS_BaseLine_<table> under the variance's RecId, the
        // fields that differ from the baseline with their current values (which the variance dashboard grid shows).
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            var op = transaction.Ops[recId];
            var baselines = new Query { Connection = transaction.GetConnection() };
            baselines.AddTable("Frs_Baseline");
            baselines.AddFields("RecId", "BaselineID");
            baselines.AddWhere(r => r.tf["ParentLink_RecID"] == (DataValue)recId);
            // A null BaselineID counts as 0, and the descending order picks the largest. For
            // example, IDs 3, null and 7 select the baseline numbered 7.
            string baseline = baselines.Select(r => new { Id = r.tf["RecId"].GetString(), Number = r.tf["BaselineID"].FetchDecimal() ?? 0m })
                .OrderByDescending(b => b.Number).Select(b => b.Id).FirstOrDefault();
            if (baseline == null)
            {
                throw new ActionException(S._E("{0} has no baseline to compare with.", op.Table.TableRef));
            }

            // The RecId is created before any insert so that each difference row can point at it
            // through BaselineLink_RecID.
            string variance = ODB.NewGuid(transaction.SessionContext.ApplicationID());
            Write(transaction, "Frs_data_Variance", new Dictionary<string, object> { { "RecId", variance }, { "CILink_RecID", recId }, { "CILink_Category", op.Table.TableName },
                { "BaselineLink_RecID", baseline }, { "CreatedBy", transaction.SessionContext.LoginID() }, { "CreatedDateTime", DateTime.UtcNow } });
            // Cast requires every data row to be a string array. Columns 0, 1, 2 and 4 of each row
            // are written.
            foreach (string[] row in CMHelper.GetVariance(baseline, recId, op.Table.TableRef, transaction.SessionContext).Data.Cast<string[]>())
            {
                Write(transaction, "FRS_BaseLine_" + op.Table.TableName, new Dictionary<string, object> { { "BaselineLink_RecID", variance }, { "ObjectRef", row[0] }, { "ObjectId", row[1] }, { "FieldName", row[2] }, { "FieldValue", row[4] } });
            }
        }

        private static void Write(ObjectTransaction transaction, string table, Dictionary<string, object> values)
        {
            // Each call builds, executes and disposes its own Insert. The dictionary keys are the
            // column names.
            using (var insert = new Insert(table) { Connection = transaction.GetConnection() })
            {
                foreach (var value in values)
                {
                    insert.SetValue(value.Key, value.Value);
                }
                insert.Execute();
            }
        }
    }
}
