/*
 * Loads business rule definitions from the Frs_def_businessrules table and parses each Definition
 * JSON into a BusinessRuleDef, dropping entries that parse to null. GetBusinessRulesForObject
 * picks rules by table and action type, and GetBusinessRulesForInstance picks them by owning
 * record id. Both leave out expired and disabled rules. Both use the caller's connection when one
 * is given, and otherwise open and dispose their own.
 */
using JsonReadWrite;
using Mindbox.Data.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Expressions.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DataLayer.BusinessRules
{
    internal class BusinessRuleMetaDataHelper
    {
        /// <param name="outerConnection">if null it created new connection and dispose it after job is done <br /> else it use and uses provided connection</param>
        public static List<SaaS.ComponentConfigDefinition.BusinessRuleDef> GetBusinessRulesForObject(ITableMetaData tableMeta, string actionType, ISessionContext context, IConnection outerConnection = null)
        {
            var tableRef = tableMeta.TableRef;
            // The finally block disposes the connection only when it was created here, so a
            // caller's connection stays open.
            IConnection cn = outerConnection ?? new Connection(context);
            try
            {
                using (Query query = new Query(null) { Connection = cn })
                {
                    query.AddTable("Frs_def_businessrules");
                    query.AddFields("Name", "Definition", "ExpirationDate", "Disable", "ActionType");

                    // Keeps rules with no ExpirationDate, or one at or after the current UTC time
                    // written in the sortable "s" format.
                    string now = DateTime.UtcNow.ToString("s");
                    query.AddWhere(r => r.tf["ExpirationDate"] == null || r.tf["ExpirationDate"] >= now);

                    Expression<Func<Record, bool>> filter = r => r.tf["TableRef"] == tableRef;

                    // List tables also match rules on their group base table, and composite tables
                    // match rules on each of their contracts. The table's own rules always match.
                    if (tableMeta.ObjectType == ObjectType.list)
                    {
                        string groupTableRef = tableMeta.GroupBaseTableRef();
                        filter = filter.Or(r => r.tf["TableRef"] == groupTableRef);
                    }
                    else if (tableMeta.ObjectType == ObjectType.composite)
                    {
                        filter = tableMeta.CompositeContracts.Aggregate(filter, (current, t) => current.Or(r => r.tf["TableRef"] == t));
                    }

                    // The Disable and action-type conditions are ANDed onto the whole OR of table
                    // names, so they apply to every table alternative.
                    filter = filter.And(r => r.tf["Disable"] == 0);

                    // A null actionType returns rules for every action type.
                    if (actionType != null)
                    {
                        filter = filter.And(r => r.tf["ActionType"] == actionType);
                    }

                    query.AddWhere(filter);

                    return query.Select(r => JsonObject.JsonToObject<SaaS.ComponentConfigDefinition.BusinessRuleDef>((string)r.tf["Definition"])).Where(d => d != null).ToList();
                }
            }
            finally
            {
                if (outerConnection == null)
                    cn.Dispose();
            }
        }

        /// <summary>Rules that one record owns (its ObjectId), such as subscription rules; expired and disabled ones left out.</summary>
        public static List<SaaS.ComponentConfigDefinition.BusinessRuleDef> GetBusinessRulesForInstance(string objectId, ISessionContext context, IConnection outerConnection = null)
        {
            IConnection cn = outerConnection ?? new Connection(context);
            try
            {
                using (Query query = new Query(null) { Connection = cn })
                {
                    query.AddTable("Frs_def_businessrules");
                    query.AddFields("Name", "Definition");

                    string now = DateTime.UtcNow.ToString("s");
                    // Matches only rules owned by this record id, whatever table or action type
                    // they name.
                    query.AddWhere(r => r.tf["ObjectId"] == objectId && r.tf["Disable"] == 0);
                    query.AddWhere(r => r.tf["ExpirationDate"] == null || r.tf["ExpirationDate"] >= now);

                    return query.Select(r => JsonObject.JsonToObject<SaaS.ComponentConfigDefinition.BusinessRuleDef>((string)r.tf["Definition"])).Where(d => d != null).ToList();
                }
            }
            finally
            {
                if (outerConnection == null)
                    cn.Dispose();
            }
        }
    }
}
