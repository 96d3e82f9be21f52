/*
 * Models one table taking part in an object query: its key, metadata, fields and the details of
 * how it is joined to a parent table. Static helpers compare table keys by the part before '#', so
 * a group base reference and its member references count as the same database table. The nested
 * comparer applies that same rule to hashed collections, and RelationItem pairs a table key with a
 * relationship specifier.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class ObjectTable
    {
        public string TableKey;
        public List<RelationItem> Relations;
        public ITableMetaData Table;
        public Dictionary<string, ObjectField> Fields;
        public Dictionary<string, string> AliasFields;
        internal string ParentTableKey;
        internal QueryJoinKind JoinKind;
        internal List<SQLText> JoinCondition;
        internal string JoinRelationshipName;
        internal string LinkTableName;
        internal IReadOnlyDictionary<string, string> LinkTableFieldMapping;
        internal bool IsAsymmetric;
        internal RelationshipDirection JoinDirection;
        internal bool IsLinkDataTable;
        internal string LinkDataTableKey;
        public bool IsDataSegregationTable;
        public bool IsDataSegregationJoinTable;
        internal bool IsSubQueryTable;
        public bool RequirePrimaryKey = true;

        internal ObjectTable()
        {
        }

        /// <summary>
        /// Copies each alias onto the matching ObjectField; alias entries whose field name is not
        /// in Fields are ignored.
        /// </summary>
        internal void InitializeFieldAliases()
        {
            if (AliasFields == null)
            {
                return;
            }
            foreach (string fieldName in AliasFields.Keys)
            {
                ObjectField field;
                if (Fields.TryGetValue(fieldName, out field))
                {
                    field.FieldAlias = AliasFields[fieldName];
                }
            }
        }

        public static DbTableEqualityComparer TableEqualityComparer
        {
            get { return DbTableEqualityComparer.Instance; }
        }

        public static bool IsSameDbTable(string tableRefOrName1, string tableRefOrName2)
        {
            // "Incident#Sub" and "Incident" both have key length 8 and share the prefix
            // "Incident", so they count as the same table.
            int keyLength = TableKeyLength(tableRefOrName1);
            return keyLength == TableKeyLength(tableRefOrName2) &&
                   string.Compare(tableRefOrName1, 0, tableRefOrName2, 0, keyLength) == 0;
        }

        private static int TableKeyLength(string tableKey)
        {
            if (!string.IsNullOrEmpty(tableKey))
            {
                int hashIndex;
                // A '#' at index 0, or no '#' at all, means the whole string is the key; null or
                // empty gives length 0.
                if ((hashIndex = tableKey.IndexOf('#')) <= 0)
                {
                    return tableKey.Length;
                }
                return hashIndex;
            }
            return 0;
        }

        public class RelationItem : RelatedTableSpecifier
        {
            public string TableKey;

            public RelationItem(string tableKey, RelatedTableSpecifier rt)
                : base(null)
            {
                Assign(rt);
                TableKey = tableKey;
            }
        }

        /// <summary>
        /// Hashes only the key prefix, which keeps GetHashCode consistent with Equals so that "X#A"
        /// and "X#B" land in the same bucket and compare equal.
        /// </summary>
        public class DbTableEqualityComparer : EqualityComparer<string>
        {
            public override int GetHashCode(string tableKey)
            {
                return tableKey.Substring(0, TableKeyLength(tableKey)).GetHashCode();
            }

            public override bool Equals(string tableKey1, string tableKey2)
            {
                return IsSameDbTable(tableKey1, tableKey2);
            }

            private DbTableEqualityComparer()
            {
            }

            internal static DbTableEqualityComparer Instance
            {
                get { return _instance.Value; }
            }

            /// <summary>
            /// Built once on first access and shared after that.
            /// </summary>
            private static readonly Lazy<DbTableEqualityComparer> _instance =
                new Lazy<DbTableEqualityComparer>(() => new DbTableEqualityComparer());
        }
    }
}
