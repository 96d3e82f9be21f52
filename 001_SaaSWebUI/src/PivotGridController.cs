/*
 * Runs one query per pivot configuration and returns each query's rows as five-column string
 * arrays. For each config it reads the object reference and up to five field names and applies the
 * shared search conditions. It adds the left axes and the first top axis as ascending sort fields,
 * then adds the second top axis and the measure. Rows are reduced to one per RecId, giving one
 * list per config that names an object.
 */
using DataLayer;
using HEAT.WebUI.ControllerHelpers.src;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace SaaS.WebUI
{
    public class PivotGridController
    {
        /// <summary>
        /// Configs without an objectRef are skipped, so result positions match config positions
        /// only when every config has one.
        /// </summary>
        public static List<List<string[]>> GetGridDbPartData(List<Dictionary<string, string>> configs, List<SearchCondition> conditions, ISessionContext context)
        {
            List<List<string[]>> result = new List<List<string[]>>();
            using (DataLayer.Connection conn = new Connection(context))
            {
                foreach (Dictionary<string, string> config in configs)
                {
                    string objectRef;
                    // Each setting is looked up under its exact key, and a missing or empty value
                    // counts as absent.
                    bool hasRef = config.TryGetValue("objectRef", out objectRef) && !string.IsNullOrEmpty(objectRef);
                    string la1;
                    bool hasLa1 = config.TryGetValue("leftaxis1", out la1) && !string.IsNullOrEmpty(la1);
                    string la2;
                    bool hasLa2 = config.TryGetValue("leftaxis2", out la2) && !string.IsNullOrEmpty(la2);
                    string ta1;
                    bool hasTa1 = config.TryGetValue("topaxis1", out ta1) && !string.IsNullOrEmpty(ta1);
                    string ta2;
                    bool hasTa2 = config.TryGetValue("topaxis2", out ta2) && !string.IsNullOrEmpty(ta2);
                    string meas;
                    bool hasMeas = config.TryGetValue("measure", out meas) && !string.IsNullOrEmpty(meas);
                    if (!hasRef)
                    {
                        continue;
                    }
                    DataLayer.ObjectQuery q = new ObjectQuery(context);
                    q.Connection = conn;
                    ObjectTable mainTable = q.AddTable(objectRef);
                    
                    // The same conditions restrict every config's query; null or an empty list
                    // means no restriction.
                    if(conditions != null && conditions.Count>0)
                    {
                        q.AddSearchConditionWhere(mainTable.Table.GetGroupTableRef(), mainTable.Table.TableRef, null, conditions, mainTable, context);
                    }

                    // Collects the fields that become ascending sort keys, namely leftaxis1,
                    // leftaxis2 and topaxis1 when present.
                    HashSet<ObjectField> filteredAxisFields = new HashSet<ObjectField>();

                    if (hasLa1)
                    {
                        ObjectField filteredField =  q.AddField(mainTable.TableKey, la1);
                        filteredAxisFields.Add(filteredField);
                    }
                    if (hasLa2)
                    {
                        ObjectField filteredField =  q.AddField(mainTable.TableKey, la2);
                        filteredAxisFields.Add(filteredField);
                    }
                    if (hasTa1)
                    {
                        ObjectField filteredField = q.AddField(mainTable.TableKey, ta1);
                        filteredAxisFields.Add(filteredField);
                    }


                    filteredAxisFields.ToList().ForEach(delegate (ObjectField order)
                    {
                        q.AddOrderBy(r => r.of[order], OrderByDirection.Ascending, true);
                    });

                    // The second top axis and the measure are added after the sort keys, so they
                    // are selected without being sorted on.
                    if (hasTa2)
                    {
                        ObjectField f = q.AddField(mainTable.TableKey, ta2);
                    }
                    if (hasMeas)
                    {
                        ObjectField f = q.AddField(mainTable.TableKey, meas);
                    }

                    // Remove RecId duplicate
                    Dictionary<string, string[]> returnedData = new Dictionary<string, string[]>();

                    // Each record maps to [leftaxis1, leftaxis2, topaxis1, topaxis2, measure],
                    // with empty strings for absent fields; e.g. with only leftaxis1=Status and
                    // measure=Cost set, a row reads ["Open", "", "", "", "12"].
                    foreach (DataLayer.Record r in q)
                    {
                        string recId = r.of[mainTable.TableKey, "RecId"].GetString();
                        string v1 = !hasLa1 ? "" : r.of[mainTable.TableKey, la1].GetString();
                        string v2 = !hasLa2 ? "" : r.of[mainTable.TableKey, la2].GetString();
                        string v3 = !hasTa1 ? "" : r.of[mainTable.TableKey, ta1].GetString();
                        string v4 = !hasTa2 ? "" : r.of[mainTable.TableKey, ta2].GetString();
                        string v5 = !hasMeas ? "" : r.of[mainTable.TableKey, meas].GetString();
                        string[] v = new string[] { v1, v2, v3, v4, v5 };
                        // Only the first row seen for a RecId is kept, and later rows with the
                        // same RecId are dropped.
                        if (!returnedData.ContainsKey(recId))
                        {
                            returnedData.Add(recId, v);
                        }
                    }
                    // Each config contributes one list, which is empty when no record matched.
                    result.Add(returnedData.Values.ToList());
                }
            }
            return result;
        }
    }
}
