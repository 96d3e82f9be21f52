/*
 * Builds a graph of business-object nodes in which each node lists its related nodes as masters or
 * slaves. BuildDependencyGraph gets or creates a node for each input table reference in one shared
 * ObjectNodeGraph and passes it to BuildDependency. BuildDependency loads that table's metadata
 * and goes through its relationships. A relationship is linked only if it has a reversed
 * counterpart, both directions pass IsSupportedRel, the related table is not an auditing table,
 * the optional filter accepts it, and the caller has View right on the related table. If so,
 * BuildDependency links both nodes in both directions. The reversed counterpart is either a clone
 * whose field refs are flipped to or from the "(other)" prefix, or a relationship with the same
 * designer name found on the related table.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.ObjectGraph
{
  public static class ObjectGraphBuilder
  {
    /// <summary>
    /// Shared by all calls; written to when a reversed relationship cannot be resolved or a
    /// designer name is missing or ambiguous.
    /// </summary>
    private static readonly LogAccess _logger = new ();
    
    /// <summary>
    /// Builds recursively (in two ways) all metadata dependencies for the given "business objects" - list of "ITableMetaData"
    /// </summary>
    /// <param name="tableRefs">a collection of business objects (each can be identified by namespace and object name or its fully qualified identifier like "namespace.objectname")</param>
    /// <returns>A graph of objects with relationship information </returns>
    /// <exception cref="NotSupportedException"></exception>
    public static ObjectNodeGraph BuildDependencyGraph(IEnumerable<string> tableRefs, ISessionContext sessionContext, IConnection connection = null, RelationshipFilter filter = null)
    {
      // One graph collects the nodes for every input, so a table that appears both as an input and
      // as a related table maps to a single node.
      ObjectNodeGraph allNodes = new();

      foreach (string tableRef in tableRefs)
      {
        ObjectNode node;
        
        // A node may already exist because an earlier input created it as a related table, and its
        // masters and slaves are then kept and added to.
        if (!allNodes.TryGetValue(tableRef, out node))
        {
          node = allNodes.CreateNode(tableRef);
        }

        // Only the direct relationships of each input are examined here; related tables get nodes
        // but their own relationships are walked only if they also appear in tableRefs.
        BuildDependency(node, allNodes, sessionContext, connection, filter);
      }
      
      return allNodes;
    }

    
    /// <summary>
    /// Returning false drops the relationship; it gets the source table, the related table and the
    /// relationship as seen from the source side.
    /// </summary>
    public delegate bool RelationshipFilter(ITableMetaData tableMeta, ITableMetaData relatedMeta, IRelationshipMetaData rel);
    
    
    private static void BuildDependency(ObjectNode node, ObjectNodeGraph nodeGraph, ISessionContext sessionContext, IConnection connection = null, RelationshipFilter filter = null)
    {
      // Missing metadata for an input or already-created node is fatal, and the exception carries
      // the table ref.
      var relatedMeta = Meta.Readonly.Get<ITableMetaData>(node.TableRef, sessionContext, connection);

      if (relatedMeta == null)
      {
        throw new ArgumentNullException(node.TableRef);
      }

      // Each key is parsed into the related table's name and each value is the relationship seen
      // from this table.
      foreach (var rp in MetadataUtils.GetAllTableRelationships(relatedMeta, sessionContext, connection))
      {
        var rel = rp.Value;
        var refTable = SearchConditionParser.ParseTableName(rp.Key, out _);
        var childTableMeta = Meta.Readonly.Get<ITableMetaData>(refTable, sessionContext, connection);

        if (childTableMeta == null)
        {
          throw new InvalidOperationException(S._S("Business object '{0}' not found.", refTable));
        }

        // "Other" variant of this relationship (request relationship is one of them, master relationship for the "other" table)
        if (GetReversedRelationship(rel, childTableMeta, sessionContext, connection, out var otherRelationship) &&
            IsSupportedRel(rel, relatedMeta) &&
            !relatedMeta.ChildTableIsAuditingTable(childTableMeta) && //skip child relationship from auditing table (childTo requestshistory)
            ((filter == null) || filter(relatedMeta, childTableMeta, rel)) && //filter additional (e.g. for filtering only singlevalue lookups)
            IsSupportedRel(otherRelationship, childTableMeta) &&
            DataLayer.Security.Authorization.HasObjectRight(sessionContext, childTableMeta.TableRef, SecurityRight.View))
        {
          if (!nodeGraph.TryGetValue(refTable, out var childNode))
          {
            childNode = nodeGraph.CreateNode(refTable);
          }
          
          // The end type is read from the source side, and the reversed relationship is always
          // stored on the opposite collection of the related node.
          RelationshipEnd endType = GetRelationshipEnd(rel);

          switch (endType)
          {
            // The source records the related node as a slave, and the related node records the
            // source as a master through the reversed relationship.
            case RelationshipEnd.ForeignKey:
              // master AND slave
              AddRelatedObject(node.Slaves, childNode, rel, relatedMeta, true);
              
              // master AND slave
              AddRelatedObject(childNode.Masters, node, otherRelationship, childTableMeta, false);
              
              break;

            // This mirrors the ForeignKey case: the related node is a master of the source, and
            // the source is its slave.
            case RelationshipEnd.PrimaryKey:
              // master AND slave
              AddRelatedObject(node.Masters, childNode, rel, relatedMeta, false);

              // master AND slave
              AddRelatedObject(childNode.Slaves, node, otherRelationship, childTableMeta, true);
              
              break;

            // A many-to-many link puts each node into both the Masters and Slaves collections of
            // the other.
            case RelationshipEnd.ManyToMany:
              // master AND slave
              AddRelatedObject(node.Masters, childNode, rel, relatedMeta, false);
              AddRelatedObject(node.Slaves, childNode, rel, relatedMeta, true);

              // master AND slave
              AddRelatedObject(childNode.Masters, node, otherRelationship, childTableMeta, false);
              AddRelatedObject(childNode.Slaves, node, otherRelationship, childTableMeta, true);
              
              break;

            default:
              // No current enum value reaches this; a new RelationshipEnd value needs its own case
              // here.
              throw new NotSupportedException("RelationTarget." + endType);
          }
        }
      }
    }

    /// <summary>
    /// Only an ApplicationException is caught, which is what FindRelationship throws when a name
    /// cannot be resolved; any other exception propagates to BuildDependency.
    /// </summary>
    internal static bool GetReversedRelationship(IRelationshipMetaData rel, ITableMetaData relTableMeta, ISessionContext sessionContext, IConnection connection, out IRelationshipMetaData reversedRel)
    {
      try
      {
        if (rel.Condition == null)
        {
          reversedRel = CreateReversedRelationship(rel);
        }
        else
        {
          var rp = FindRelationship(rel.DesignerName, relTableMeta, sessionContext, connection);
          reversedRel = rp.Value;
        }

        return true;
      }
      catch (ApplicationException e)
      {
        _logger.LogError("DAT-LYR-000930", SubSystemID.DataLayer, LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), e, null, null);
        reversedRel = null;
        return false;
      }
    }

    /// <summary>
    /// Matches by designer name among all relationships of the table. With no match it logs and
    /// fails, and with exactly one match it succeeds. With several matches it keeps those whose key
    /// is in tableMeta.Relationships and succeeds only if exactly one remains.
    /// </summary>
    private static bool TryGetRelationship(string relationshipDesignerName, ITableMetaData tableMeta, ISessionContext sessionContext, out KeyValuePair<string, IRelationshipMetaData> relPair, IConnection connection = null)
    {
      // The query is deferred, so Any, First, Count and the later Where each run
      // GetAllTableRelationships again.
      var foundRelationshipPairs = MetadataUtils.GetAllTableRelationships(tableMeta, sessionContext, connection)
                                                .Where(r => r.Value.DesignerName == relationshipDesignerName);

      if (!foundRelationshipPairs.Any())
      {
        _logger.LogError("DAT-LYR-000931", SubSystemID.DataLayer, LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), S._S("Relationship '{0}' for '{1}' is not found in content.", relationshipDesignerName, tableMeta.TableRef), null);
        relPair = default;
        return false;
      }

      relPair = foundRelationshipPairs.First(); 
      
      if (foundRelationshipPairs.Count() == 1)
      {
        return true;
      }

      // For example, two matches named "X" where only one key is in tableMeta.Relationships yield
      // that one; zero such keys fail without a log entry.
      var validTables = foundRelationshipPairs.Where(rp => tableMeta.Relationships.ContainsKey(rp.Key));

      switch (validTables.Count())
      {
        case 0:
          return false;
        case 1:
          relPair = validTables.First();
          return true;
        default:
          _logger.LogError("DAT-LYR-000932", SubSystemID.DataLayer, LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), S._S("Multiple relationships with name '{0}' found for '{1}' object.", relationshipDesignerName, tableMeta.TableRef), null);
          return false;
      }
    }

    /// <summary>
    /// Turns a failed lookup into an ApplicationException, which GetReversedRelationship converts
    /// back into a false result.
    /// </summary>
    private static KeyValuePair<string, IRelationshipMetaData> FindRelationship(string relationshipName, ITableMetaData tableMeta, ISessionContext sessionContext, IConnection connection = null)
    {
      if (!TryGetRelationship(relationshipName, tableMeta, sessionContext, out var rp, connection))
      {
        throw new ApplicationException(S._S("Relationship '{0}' is not found.", relationshipName));
      }

      return rp;
    }

    /// <summary>
    /// Each neighbour node gets one list of infos, and an entry is skipped if one with the same
    /// designer name is already there. This keeps a relationship reached from both of its ends, or
    /// from repeated inputs, from being added twice.
    /// </summary>
    private static void AddRelatedObject(IDictionary<ObjectNode, List<ObjectRelationshipInfo>> dict, ObjectNode childNode, IRelationshipMetaData relMeta, ITableMetaData relContainer, bool isSlave)
    {
      if (!dict.TryGetValue(childNode, out var objectRelationshipInfos))
      {
        objectRelationshipInfos = new List<ObjectRelationshipInfo>();
        dict.Add(childNode, objectRelationshipInfos);
      }

      var info = objectRelationshipInfos.Find(r => r.RelationshipDesignerName == relMeta.DesignerName);

      if (null == info)
      {
        info = new ObjectRelationshipInfo(relMeta, relContainer, isSlave);
        objectRelationshipInfos.Add(info);
      }
    }

    /// <summary>
    /// Many-to-many is always accepted. Otherwise both FK fields must be set, and the PK field must
    /// either start with "(other)" or be a unique or primary-key field of tableMeta.
    /// </summary>
    private static bool IsSupportedRel(IRelationshipMetaData rel, ITableMetaData tableMeta)
    {
      if (rel.Implementation == RelationshipImplementation.ManyToMany)
      {
        return true;
      }

      // check for foreign key repositories, they support default search conditions
      if (rel.ForeignKey != null && 
          rel.ForeignKey.PKField != null && 
          (rel.ForeignKey.PKField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase) || IsUniqueKey(rel.ForeignKey.PKField, tableMeta)) && 
          rel.ForeignKey.FKField != null)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// The field must exist in tableMeta.Fields; the primary-key comparison ignores case, e.g. "ID"
    /// matches a primary key ref "id".
    /// </summary>
    private static bool IsUniqueKey(string fieldRef, ITableMetaData tableMeta)
    {
      return tableMeta.Fields.ContainsKey(fieldRef) && (tableMeta.Fields[fieldRef].Unique || fieldRef.Equals(tableMeta.PrimaryKeyFieldRef, StringComparison.OrdinalIgnoreCase));
    }

    private enum RelationshipEnd
    {
      PrimaryKey,
      ForeignKey,
      ManyToMany
    }

    /// <summary>
    /// Dereferences ForeignKey.PKField for every non-many-to-many relationship; BuildDependency
    /// calls this only after IsSupportedRel has confirmed that both are set.
    /// </summary>
    private static RelationshipEnd GetRelationshipEnd(IRelationshipMetaData rel)
    {
      if (rel.Implementation == RelationshipImplementation.ManyToMany)
      {
        return RelationshipEnd.ManyToMany;
      }

      // For example, PKField "(other)Id" gives PrimaryKey, while "Id" gives ForeignKey.
      if (!rel.ForeignKey.PKField.StartsWith("(other", StringComparison.OrdinalIgnoreCase))
      {
        return RelationshipEnd.ForeignKey;
      }

      return RelationshipEnd.PrimaryKey;
    }

    /// <summary>
    /// Clones the relationship, swaps Outbound and Inbound, and flips every field reference between
    /// its plain and "(other)" form; the cast fails if Clone returns another type.
    /// </summary>
    internal static IRelationshipMetaData CreateReversedRelationship(IRelationshipMetaData rel)
    {
      var revRel = (RelationshipMetaData)((ICloneable)rel).Clone();

      revRel.Direction = rel.Direction == RelationshipDirection.Outbound ? RelationshipDirection.Inbound : RelationshipDirection.Outbound;

      if (rel.ForeignKey != null)
      {
        revRel.ForeignKey.PKField = GetReversedFieldRef(rel.ForeignKey.PKField);
        revRel.ForeignKey.FKField = GetReversedFieldRef(rel.ForeignKey.FKField);
        revRel.ForeignKey.FKCategoryField = GetReversedFieldRef(rel.ForeignKey.FKCategoryField);
      }

      if (revRel.UpdateFields != null)
      {
        foreach (var uf in revRel.UpdateFields)
        {
          uf.LeftField = GetReversedFieldRef(uf.LeftField);
          uf.RightField = GetReversedFieldRef(uf.RightField);

          // Only reference-type right values are treated as field references, so numbers and other
          // value types stay as they are, and a value whose text is empty is left unchanged.
          if (uf.RightValue != null && !uf.RightValue.GetType().IsValueType)
          {
            var fieldRefValue = uf.RightValue.ToString();

            if (!string.IsNullOrEmpty(fieldRefValue))
            {
              uf.RightValue = GetReversedFieldRef(fieldRefValue);
            }
          }
        }
      }

      return revRel;
    }

    /// <summary>
    /// For example, "(other)Status" becomes "Status" and "Status" becomes "(other)Status", so
    /// applying it twice gives the original; null stays null.
    /// </summary>
    private static string GetReversedFieldRef(string fieldRef)
    {
      if (fieldRef == null)
      {
        return null;
      }

      const string OtherString = "(other)";

      return fieldRef.StartsWith(OtherString, StringComparison.OrdinalIgnoreCase) ? fieldRef.Substring(OtherString.Length) : OtherString + fieldRef;
    }
  }
}
