/*
 * Keeps a case-insensitive map from table reference to node. Each node holds Masters and Slaves
 * maps to other nodes, listing the relationships linking them. ObjectNode equality and hashing
 * ignore case on TableRef, matching the graph's map, so nodes work as keys in those relationship
 * maps.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Workflow.Expressions;

namespace DataLayer.ObjectGraph
{
    public class ObjectNodeGraph
    {
        private readonly Dictionary<string, ObjectNode> _nodes = new Dictionary<string, ObjectNode>(System.StringComparer.OrdinalIgnoreCase);

        public ObjectNode CreateNode(string tableRef)
        {
            var retValue = new ObjectNode(tableRef);
            // Dictionary.Add throws on a duplicate, and "Incident" and "incident" count as the
            // same key.
            _nodes.Add(tableRef, retValue);
            return retValue;
        }

        public bool TryGetValue(string tableRef, out ObjectNode node)
        {
            return _nodes.TryGetValue(tableRef, out node);
        }

        public IEnumerable<ObjectNode> GetAllNodes()
        {
            // Returns a snapshot list, so later CreateNode calls do not change a result already
            // returned.
            return _nodes.Select(kvp => kvp.Value).ToList();
        }
    }

    [DebuggerDisplay("{TableRef}")]
    public class ObjectNode
    {
        public ObjectNode(string tableRef)
        {
            TableRef = tableRef;
        }

        public string TableRef { get; private set; }

        public Dictionary<ObjectNode, List<ObjectRelationshipInfo>> Masters = new Dictionary<ObjectNode, List<ObjectRelationshipInfo>>();
        public Dictionary<ObjectNode, List<ObjectRelationshipInfo>> Slaves = new Dictionary<ObjectNode, List<ObjectRelationshipInfo>>();

        public override int GetHashCode()
        {
            // Uses the same case-insensitive comparer as Equals, so equal nodes hash alike.
            return System.StringComparer.OrdinalIgnoreCase.GetHashCode(TableRef);
        }

        public override bool Equals(object obj)
        {
            var obj2 = obj as ObjectNode;
            if (obj2 == null)
            {
                return false;
            }

            return string.Equals(TableRef, obj2.TableRef, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    [DebuggerDisplay("{RelationshipDesignerName}")]
    public class ObjectRelationshipInfo
    {
        public string RelationshipDesignerName;

        public readonly bool IsContains;
        public readonly bool IsLinkSelector;
        public readonly bool IsManyToMany;
        public readonly bool IsSlave;

        public ObjectRelationshipInfo(IRelationshipMetaData rel, ITableMetaData tableMeta, bool isSlave)
        {
            RelationshipDesignerName = rel.DesignerName;
            IsContains = (rel.Binding == RelationshipBinding.Contains);
            // True only when the relationship has a foreign key with a field and the table treats
            // that field as a link field.
            IsLinkSelector = rel.ForeignKey != null && rel.ForeignKey.FKField != null && tableMeta.IsLinkField(rel.ForeignKey.FKField);
            IsManyToMany = (rel.Implementation == RelationshipImplementation.ManyToMany);
            IsSlave = isSlave;
        }
    }
}
