/*
 * Public entry point that fills a table definition's field tree through the overload taking a
 * prefix. When asked to, it limits the fill to relationship prefixes in bracket form. Afterwards
 * it makes sure the Fields lists of the table and of each direct relationship are non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
    public static partial class FillFieldTreeData
    {
        public static void FillFieldTree(string tableRef, TableOrRef tableDef, bool leafNodesOnly, ISessionContext SessionContext, bool relationshipOnlyOnPrefix = false, IEnumerable<string> intermediateRelationshipPrefix = null)
        {
            IEnumerable<string> requiredRelationships = null;
            if (relationshipOnlyOnPrefix && intermediateRelationshipPrefix != null)
                requiredRelationships = intermediateRelationshipPrefix.Where(p => !String.IsNullOrEmpty(p) && p.StartsWith("[", StringComparison.Ordinal) && p.IndexOf(']') > 0).ToArray();

            FillFieldTree(tableRef, tableDef, string.Empty, !leafNodesOnly, false, requiredRelationships, SessionContext);

            // This runs after the fill, so callers can iterate Fields even when nothing was added.
            // Only the first level of TableOrRefs is covered.
            if (tableDef.Fields == null)
                tableDef.Fields = new List<FieldDef>();
            if (tableDef.TableOrRefs != null)
            {
                foreach (TableOrRef rel in tableDef.TableOrRefs)
                {
                    if (rel.Fields == null)
                        rel.Fields = new List<FieldDef>();
                }
            }
        }
    }
}
