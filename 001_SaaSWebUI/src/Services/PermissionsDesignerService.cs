/*
 * Holds the data types used by the permissions designer: an exception type, a transfer object for
 * a table's permission metadata, and BoMetaDataChange, which compares a new TableMetaData against
 * an old one. FindChanges first loads the table's top-level permissions, falling back to an empty
 * set built from TableRef. It then fills ObjectDetailsChanged and eight case-insensitive name sets
 * in three passes: object details, fields and relationships. The sets mean something only after
 * FindChanges; the passes add to them with UnionWith and never clear them, so a second call
 * accumulates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Services;
using SaaS;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Serializers;
using MetaDataDefinition.Extensions;
using DataLayer.Validation;
using SaaS.Exceptions;
using SaaS.Shared;
using SaaS.WebUI.src;
using System.Web.Script.Services;
using DataLayer.Extensions;

namespace SaaS.WebUI.Services
{
  /// <summary>
  /// Passes an ExceptionMessage to ExceptionBase; the SerializationInfo constructor goes with the
  /// [Serializable] attribute for runtime deserialization.
  /// </summary>
  [Serializable]
  internal sealed class MetaDataPermissionsException : ExceptionBase
  {
    public MetaDataPermissionsException() : base() { }
    public MetaDataPermissionsException(ExceptionMessage message) : base(message) { }
    public MetaDataPermissionsException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
    public MetaDataPermissionsException(System.Runtime.Serialization.SerializationInfo info,
                                    System.Runtime.Serialization.StreamingContext context)
      : base(info, context) { }
  }

  /// <summary>
  /// Plain settable transfer object pairing a table's PermissionMetaData with its TableRef and a
  /// LastModified timestamp.
  /// </summary>
  public sealed class PermissionsDesignerData
  {
    public PermissionMetaData PermissionsMeta { get; set; }
    public string TableRef { get; set; }
    public DateTime LastModified { get; set; }
    public PermissionsDesignerData() { }
  }

  internal sealed class BoMetaDataChange
  {
    public TableMetaData NewTableMeta { get; set; }
    public TableMetaData OldTableMeta { get; set; }
    /// <summary>
    /// Set by FindChanges before the field and relationship passes, which read it when judging
    /// permissions on items with no old counterpart.
    /// </summary>
    private PermissionMetaData TopPermissions { get; set; }

    public bool ObjectDetailsChanged { get; set; }
    public HashSet<string> FieldsToAdd { get; set; }
    public HashSet<string> FieldsToDelete { get; set; }
    public HashSet<string> FieldsToUpdate { get; set; }
    public HashSet<string> FieldsWithChangedPermissions { get; set; }
    public HashSet<string> RelationshipsToAdd { get; set; }
    public HashSet<string> RelationshipsToDelete { get; set; }
    public HashSet<string> RelationshipsToUpdate { get; set; }
    public HashSet<string> RelationshipsWithChangedPermissions { get; set; }

    public BoMetaDataChange(TableMetaData newTableMeta, TableMetaData oldTableMeta)
    {
      NewTableMeta = newTableMeta;
      OldTableMeta = oldTableMeta;

      ObjectDetailsChanged = false;
      // Each set compares names with OrdinalIgnoreCase, so "Status" and "status" are stored once.
      FieldsToAdd = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      FieldsToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      FieldsToUpdate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      FieldsWithChangedPermissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      RelationshipsToAdd = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      RelationshipsToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      RelationshipsToUpdate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      RelationshipsWithChangedPermissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public void FindChanges(ISessionContext sessionContext, IConnection outerConnection = null)
    {
      // NewTableMeta is dereferenced here, so it must be non-null; lookup is by TableName, and
      // when nothing is found an empty PermissionMetaData for TableRef is used so later
      // IsCreatable checks have an object to read.
      TopPermissions = Meta.Readonly.Get<PermissionMetaData>(NewTableMeta.TableName, sessionContext, outerConnection)
                       ?? new PermissionMetaData(NewTableMeta.TableRef);

      FindChangedObjectDetails();
      FindChangedFields(sessionContext, outerConnection);
      FindChangedRelationships();
    }

    private void FindChangedObjectDetails()
    {
      // Clones are stripped of fields, relationships, encryption, audit, search-index and
      // validation collections so the comparison covers only object-level settings; cloning leaves
      // NewTableMeta and OldTableMeta intact for the later passes.
      TableMetaData newTableMeta = NewTableMeta == null ? null : (TableMetaData) NewTableMeta.Clone();
      TableMetaData oldTableMeta = OldTableMeta == null ? null : (TableMetaData) OldTableMeta.Clone();

      if (newTableMeta != null)
      {
        newTableMeta.AuditedFieldsAndRelationships = null;
        newTableMeta.Fields = null;
        newTableMeta.FieldsEncryption = null;
        newTableMeta.FieldsPublicEncryption = null;
        newTableMeta.FullTextSearchIndex = null;
        newTableMeta.Relationships = null;
        newTableMeta.ValidatedFields = null;
      }
      if (oldTableMeta != null)
      {
        oldTableMeta.AuditedFieldsAndRelationships = null;
        oldTableMeta.Fields = null;
        oldTableMeta.FieldsEncryption = null;
        oldTableMeta.FieldsPublicEncryption = null;
        oldTableMeta.FullTextSearchIndex = null;
        oldTableMeta.Relationships = null;
        oldTableMeta.ValidatedFields = null;
      }
      ObjectDetailsChanged = !TableMetaData.Equals(newTableMeta, oldTableMeta);
    }

    private void FindChangedFields(ISessionContext sessionContext, IConnection outerConnection = null)
    {
      // A missing table or Fields dictionary counts as no fields, so a brand-new object reports
      // all its fields as added.
      Dictionary<string, FieldMetaData> newFields = NewTableMeta == null || NewTableMeta.Fields == null
                                          ? new Dictionary<string, FieldMetaData>()
                                          : NewTableMeta.GetOwnFieldsWritable(sessionContext, outerConnection);
      Dictionary<string, FieldMetaData> oldFields = OldTableMeta == null || OldTableMeta.Fields == null
                                          ? new Dictionary<string, FieldMetaData>()
                                          : OldTableMeta.GetOwnFieldsWritable(sessionContext, outerConnection);

      // Except uses the default case-sensitive string comparison, while ContainsKey below uses the
      // dictionaries' own comparers.
      FieldsToAdd.UnionWith(newFields.Keys.Except(oldFields.Keys));
      // Component fields and names ending in "_Valid" (any case) are never reported as deleted;
      // e.g. old {Status, Status_Valid} against new {} deletes only Status.
      List<string> oldFieldsToDelete =
        oldFields.Where(f => !f.Value.IsComponentField() && !f.Key.EndsWith("_Valid", StringComparison.OrdinalIgnoreCase))
                 .Select(s => s.Key)
                 .ToList();
      FieldsToDelete.UnionWith(oldFieldsToDelete.Except(newFields.Keys));

      // A field counts as updated only when present on both sides and FieldMetaData.Equals reports
      // a difference.
      FieldsToUpdate.UnionWith(newFields.Where(f => oldFields.ContainsKey(f.Key) && !f.Value.Equals(oldFields[f.Key])).Select(f => f.Key));
      // New fields count as permission changes when they carry Permissions and TopPermissions does
      // not allow field creation; existing fields count when their Permissions differ by the !=
      // operator, except component and "_Valid" fields.
      FieldsWithChangedPermissions.UnionWith(
        OldTableMeta == null
          ? newFields.Where(f => !TopPermissions.Fields.IsCreatable() && f.Value.Permissions != null)
                     .Select(f => f.Key)
          : newFields.Where(
            f => !oldFields.ContainsKey(f.Key)
              ? !TopPermissions.Fields.IsCreatable() && f.Value.Permissions != null
              : f.Value.Permissions != oldFields[f.Key].Permissions && !f.Value.IsComponentField() && !f.Key.EndsWith("_Valid", StringComparison.OrdinalIgnoreCase))
                      .Select(f => f.Key));
    }

    private void FindChangedRelationships()
    {
      // Relationships are read straight from the Relationships dictionaries, and unlike fields no
      // component or "_Valid" names are excluded from deletion or permission checks.
      Dictionary<string, RelationshipMetaData> newRelationships = NewTableMeta == null || NewTableMeta.Relationships == null
                                                  ? new Dictionary<string, RelationshipMetaData>()
                                                  : NewTableMeta.Relationships;
      Dictionary<string, RelationshipMetaData> oldRelationships = OldTableMeta == null || OldTableMeta.Relationships == null
                                                  ? new Dictionary<string, RelationshipMetaData>()
                                                  : OldTableMeta.Relationships;

      RelationshipsToAdd.UnionWith(newRelationships.Keys.Except(oldRelationships.Keys));
      RelationshipsToDelete.UnionWith(oldRelationships.Keys.Except(newRelationships.Keys));

      RelationshipsToUpdate.UnionWith(newRelationships.Where(r => oldRelationships.ContainsKey(r.Key) && !r.Value.Equals(oldRelationships[r.Key]))
                                                      .Select(f => f.Key));
      // Same rule as for fields, using TopPermissions.Relationships: new relationships need
      // non-null Permissions and a non-creatable top level, existing ones need their Permissions
      // to differ.
      RelationshipsWithChangedPermissions.UnionWith(
        OldTableMeta == null
          ? newRelationships.Where(r => !TopPermissions.Relationships.IsCreatable() && r.Value.Permissions != null)
                            .Select(r => r.Key)
          : newRelationships.Where(
            r => !oldRelationships.ContainsKey(r.Key)
              ? !TopPermissions.Relationships.IsCreatable() && r.Value.Permissions != null
              : r.Value.Permissions != oldRelationships[r.Key].Permissions)
                            .Select(r => r.Key));
    }
  }
}
