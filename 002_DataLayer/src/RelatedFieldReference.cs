/*
 * Parses field references that first step into a related table, either as "[RelKey]Field" or as
 * "Rel->Field", into a specifier plus the remaining field reference. The related-table part is
 * handed to the legacy expression parser against the start table. When that fails and the start
 * table is a group base, the parser tries each subtype member table in turn before throwing.
 */
using System;
using DataLayer.Expressions;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class RelatedFieldReference : RelatedTableSpecifier
    {
        public string NextFieldRef { get; private set; }

        internal RelatedFieldReference(RelatedTableSpecifier relatedTableSpecifier = null, string nextFieldRef = null, ISessionContext sessionContext = null)
            : base(sessionContext)
        {
            if (relatedTableSpecifier != null)
            {
                Assign(relatedTableSpecifier);
            }
            NextFieldRef = nextFieldRef;
        }

        public static bool Parse(ITableMetaData tableMeta, string fieldRef, out RelatedFieldReference relatedFieldRef, ISessionContext sessionContext, ObjectTableMap map = null)
        {
            relatedFieldRef = null;
            int arrowIndex = 0;
            // Short-circuiting means arrowIndex is computed only when the reference does not start
            // with '['; the bracket branch never uses it.
            if (string.IsNullOrEmpty(fieldRef) || fieldRef[0] != '[' && (arrowIndex = fieldRef.IndexOf("->")) == -1)
            {
                return false;
            }

            string relTableKey;
            string nextFieldRef;
            if (fieldRef[0] == '[')
            {
                int closeIndex = fieldRef.IndexOf(']');
                if (closeIndex == -1)
                {
                    throw new Exception(S._S("ObjectTableMap: malformed field reference: missing ]:{0}", new object[] { fieldRef }));
                }
                // "[Owner]Name" gives key "Owner" and rest "Name"; the key "OtherObject" is
                // rejected with false rather than parsed.
                relTableKey = fieldRef.Substring(1, closeIndex - 1);
                nextFieldRef = fieldRef.Substring(closeIndex + 1);
                if (relTableKey == "OtherObject")
                {
                    return false;
                }
            }
            else
            {
                // "Owner->Name" keeps the arrow in the key, giving "Owner->" and rest "Name".
                relTableKey = fieldRef.Substring(0, arrowIndex + 2);
                nextFieldRef = fieldRef.Substring(arrowIndex + 2);
            }

            relatedFieldRef = new RelatedFieldReference(null, nextFieldRef, sessionContext);
            var status = new ExpressionStatus.Status(sessionContext, tableMeta.TableRef, (string)null, (string)null, (IConnection)null);
            if (!ExpressionLegacy.ParseRelatedTableReference(relTableKey, tableMeta, map, relatedFieldRef, status, sessionContext))
            {
                // The exception message comes from the base table's status, not from the statuses
                // of the member attempts.
                if (TableExtension.IsGroupBase(tableMeta) && ParseGroupMemberField(relTableKey, tableMeta.TableRef, map, relatedFieldRef, sessionContext))
                {
                    return true;
                }
                throw new ObjectQueryRelatedFieldException(S._E(status.ComposeMessage()));
            }
            return true;
        }

        private static bool ParseGroupMemberField(string relTableKey, string baseTableRef, ObjectTableMap map, RelatedFieldReference relatedFieldRef, ISessionContext session)
        {
            // The first member table whose parse succeeds wins; false when none do.
            foreach (ITableMetaData memberTable in MetadataUtils.FindTableSubtypeInstances(baseTableRef, session))
            {
                var status = new ExpressionStatus.Status(session, memberTable.TableRef, (string)null, (string)null, (IConnection)null);
                if (ExpressionLegacy.ParseRelatedTableReference(relTableKey, memberTable, map, relatedFieldRef, status, session))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
