/*
 * Builds the metadata for the audit history table that shadows a base table, and supplies the
 * naming rules and audited-field lookups that other audit code uses. GenAuditHistoryTableMetaData
 * is the entry point. It adds fixed system columns, then a current, old and changed-flag triple
 * for each audited field, then an id and display column per audited relationship key. Last come a
 * calculated description field and an index on the audited record's id. The user-name column
 * length comes from the LoginID field of the employee table. That length is cached per
 * application, and AfterTableUpdated drops the cached value when a user table changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Collections.Extensions;

namespace DataLayer
{
  /// <summary>
  ///  Метаданные полей HeatAuditHistory таблиц
  /// </summary>
  public static partial class AuditHistoryTableMetadata
  {
    /// <summary>
    /// Builds the primary-key field. Its length is the length of a GUID string generated for the
    /// session's application, so it matches whatever format ODB.NewGuid produces there.
    /// </summary>
    public static FieldMetaData FieldRecId(ISessionContext context)
    {
      return new FieldMetaData
      {
        FieldName = "RecId",
        System = true,
        IsBradalinOwned = true,
        DesignerName = "RecId",
        DisplayName = "RecId",
        Description = "Uniquely identifies the record.",
        DataType = DBDataType.AutoGUID,
        Length = ODB.NewGuid(context.ApplicationID()).Length,
        Nullable = false,
        Stored = true
      };
    }

    /// <summary>
    /// Not read or written anywhere in this class.
    /// </summary>
    private static FieldMetaData[] g_arrAuditTableSystemFields = null;
    /// <summary>
    /// Holds the RecId of the base-table record that an audit row describes. The index built in
    /// GenAuditHistoryTableMetaData is on this column.
    /// </summary>
    public const string AuditObjectRecIdFieldName = "AuditHistoryUpdatedRecId";
    public const string AuditHistoryUserFieldName = "AuditHistoryUser";
    /// <summary>
    /// The audit table name is this prefix plus the base table name, and its ref is that name plus
    /// "#". Both IsAuditTableName and IsAuditTableRef therefore test for the same prefix.
    /// </summary>
    public const string AUDIT_TABLE_NAME_PREFIX = "Audit_";

    /// <summary>
    /// The audit table is named and referenced from table.TableName, so "Task" becomes "Audit_Task"
    /// with ref "Audit_Task#". The order of steps matters: fixed system fields first, then the
    /// field triples, then the relationship columns. AddDescriptionField has to run after all of
    /// these, because it records every field present at that moment as an input of its calculation.
    /// </summary>
    public static TableMetaData GenAuditHistoryTableMetaData(TableMetaData table, ISessionContext session)
    {
      TableMetaData ret = new TableMetaData
      {
        System = true,
        IsBradalinOwned = true,
        DesignerName = GetAuditTableName(table.TableName),
        TableName = GetAuditTableName(table.TableName),
        SubtypeName = "",
        TableRef = GetAuditTableRef(table.TableName),
        DisplayName = GetAuditTableName(table.TableName),
        Description = String.Format("Audit History for table: {0}", table.TableName),
        Annotations = new Dictionary<string, object>() { {TableAnnotationKind.HeatAuditHistory.ToString(), true} },
        Fields = new Dictionary<string, FieldMetaData>(),
        PrimaryKeyFieldRef = "RecId",
        CalculatedRules = new Dictionary<string, FieldCalculateRule>()
      };

      // Dictionary.Add throws on a duplicate key, so these five names must stay distinct. The user
      // column's length is the cached LoginID length.
      foreach (var systemfield in new FieldMetaData[]{
        FieldRecId(session),
        new FieldMetaData {
           FieldName = AuditObjectRecIdFieldName,
           System = true,
           IsBradalinOwned = true,
           DesignerName = AuditObjectRecIdFieldName,
           DisplayName = AuditObjectRecIdFieldName,
           Description = AuditObjectRecIdFieldName,
           DataType = DBDataType.AutoGUID,
           Length = ODB.NewGuid(session.ApplicationID()).Length,
           Nullable = false,
           Stored = true
        },
        new FieldMetaData {
           FieldName = "AuditHistoryDateTime",
           System = true,
           IsBradalinOwned = true,
           DesignerName = "AuditHistoryDateTime",
           DisplayName = "AuditHistoryDateTime",
           Description = "Audit History event DateTime in UTC",
           DataType = DBDataType.DateTime,
           Nullable = false,
           Stored = true
        },
        new FieldMetaData {
           FieldName = "AuditHistoryEventType",
           System = true,
           IsBradalinOwned = true,
           DesignerName = "AuditHistoryEventType",
           DisplayName = "AuditHistoryEventType",
           Description = "Audit event type (insert, update, link, unlink)",
           DataType = DBDataType.Integer,
           Nullable = false,
           Stored = true
        },
        new FieldMetaData {
           FieldName = AuditHistoryUserFieldName,
           System = true,
           IsBradalinOwned = true,
           DesignerName = AuditHistoryUserFieldName,
           DisplayName = AuditHistoryUserFieldName,
           Description = "User name",
           DataType = DBDataType.String,
           Length = GetLoginLengthCache(session),
           Nullable = false,
           Stored = true
        }
      }.ToList())
        ret.Fields.Add(systemfield.FieldName, systemfield);

      // AddAuditFieldsForField overwrites any key that already exists instead of throwing. An
      // audited field whose name collides with a system column therefore replaces that column's
      // metadata.
      foreach (FieldMetaData field in GetAuditedFields(table))
        AddAuditFieldsForField(ret, field);

      // Relationship columns are added with Dictionary.Add. Two keys that normalize to the same
      // field name make this step throw.
      foreach (string relKey in GetAuditedRelationshipsKeys(table))
        AddAuditFieldsForRelationship(ret, relKey, session);

      // This must stay after every other field is added. Any field added later would be missing
      // from the description's FieldRefs.
      AddDescriptionField(ret);

      var idxAuditObjRecId = new IndexMetaData
      {
        IndexName = "IndexAuditHistoryUpdatedRecId",
        Unique = false,
        System = true,
        Fields = new List<IndexField>() { 
            new IndexField { FieldRef = AuditObjectRecIdFieldName, Order = IndexFieldOrder.Asc }
          }
      };
      // A non-unique ascending index, so all history rows for one base record can be found by its
      // RecId.
      ret.Indexes.Add(idxAuditObjRecId.IndexName, idxAuditObjRecId);

      // Makes sure callers always receive a non-null Relationships dictionary, even though no
      // relationships are defined here.
      if (ret.Relationships == null)
        ret.Relationships = new Dictionary<string, RelationshipMetaData>();

      return ret;
    }
    /// <summary>
    /// Adds two columns per relationship key: the linked record's RecId and its display text. For
    /// example, "Task#.Parent" yields "Rel_Task_Parent_Id" and "Rel_Task_Parent_Name".
    /// </summary>
    public static void AddAuditFieldsForRelationship(TableMetaData meta, string sRelationshipKey, ISessionContext session)
    {
      meta.Fields.Add(GetRelationshipLinkFieldName(sRelationshipKey), GetRelationshipLinkField(sRelationshipKey, session));
      meta.Fields.Add(GetRelationshipDisplayFieldName(sRelationshipKey), GetRelationshipDisplayField(sRelationshipKey));
    }
    
    /// <summary>
    /// Every column written here is made nullable and non-unique. Each audit row stores one event,
    /// so unchanged or absent values must be allowed and values can repeat across rows.
    /// </summary>
    public static void AddAuditFieldsForField(TableMetaData meta, FieldMetaData field)
    {
      FieldMetaData copyoffield = (FieldMetaData)field.Clone();      
      copyoffield.System = true;
      copyoffield.IsBradalinOwned = true;
      copyoffield.IsLocalizable = false;
      copyoffield.Nullable = true;
       copyoffield.Unique = false;
      // Add-or-replace keeps this method idempotent. Calling it twice for the same field leaves
      // one current column, one "_Old" column and one "_IsChanged" column.
      if (!meta.Fields.ContainsKey(field.FieldName))
        meta.Fields.Add(field.FieldName, copyoffield);
      else
        meta.Fields[field.FieldName] = copyoffield;

      // The "_IsChanged" flag is a fresh Bool field rather than a clone, so it never inherits the
      // base field's type or length.
      FieldMetaData IsCh = GetChangeDBField(field.FieldName);
      IsCh.System = true;
      IsCh.IsBradalinOwned = true;
      IsCh.IsLocalizable = false;
      IsCh.Nullable = true;
      IsCh.Unique = false;
      string sIsCh = GetChangeFieldName(field.FieldName);
      if (!meta.Fields.ContainsKey(sIsCh))
        meta.Fields.Add(sIsCh, IsCh);
      else
        meta.Fields[sIsCh] = IsCh;

      string sOldField = GetOldFieldName(field.FieldName);
      // A second clone gives the "_Old" column the same type, length and scale as the current
      // value. Only the name and the flags differ.
      FieldMetaData oldfield = (FieldMetaData)(field.Clone());
      oldfield.System = true;
      oldfield.IsBradalinOwned = true;
      oldfield.IsLocalizable = false;
      oldfield.FieldName = sOldField;
      oldfield.Nullable = true;
      oldfield.Unique = false;
      if (!meta.Fields.ContainsKey(sOldField))
        meta.Fields.Add(sOldField, oldfield);
      else
        meta.Fields[sOldField] = oldfield;
    }

    /// <summary>
    /// Resyncs type, length and scale of the current and "_Old" columns after a base field changes.
    /// Both keys must already exist, or the indexer throws KeyNotFoundException. The "_IsChanged"
    /// column is left as is because it is always Bool.
    /// </summary>
    public static void UpdateAuditFieldsForField(TableMetaData meta, FieldMetaData field)
    {
      FieldMetaData audfld = meta.Fields[field.FieldName];
      audfld.DataType = field.DataType;
      audfld.Length = field.Length;
      audfld.Scale = field.Scale;
      audfld.Nullable = true;
      FieldMetaData oldfield = meta.Fields[GetOldFieldName(field.FieldName)];
      oldfield.DataType = field.DataType;
      oldfield.Length = field.Length;
      oldfield.Scale = field.Scale;
      oldfield.Nullable = true;

    }

    public static string GetAuditTableName(string sTableName)
    {
      return AUDIT_TABLE_NAME_PREFIX + sTableName;
    }
    /// <summary>
    /// A plain prefix test on the name. Null input throws.
    /// </summary>
    public static bool IsAuditTableName(string sTableName)
    {
           return sTableName.StartsWith(AUDIT_TABLE_NAME_PREFIX);
    }

    /// <summary>
    /// Appends "#" to the audit name, matching the "Name#" ref form used elsewhere in this class.
    /// </summary>
    public static string GetAuditTableRef(string sTableName)
    {
      return GetAuditTableName(sTableName) + "#";
    }
    public static bool IsAuditTableRef(string sTableRef)
    {
      return sTableRef.StartsWith(AUDIT_TABLE_NAME_PREFIX);
    }

    public static string GetChangeFieldName(string sFieldName)
    {
      return sFieldName + "_IsChanged";
    }

    public static string GetOldFieldName(string sFieldName)
    {
      return sFieldName + "_Old";
    }

    /// <summary>
    /// Turns a relationship key into a field-name fragment. For example, "Task#.Parent" becomes
    /// "Task_.Parent", then "Task__Parent", then "Task_Parent" after the "__" collapse. The
    /// trailing "_" trim handles keys ending in "#".
    /// </summary>
    private static string RelationshipKeyToFieldName(string sRelationshipKey)
    {
      return sRelationshipKey.Replace('#', '_').Replace('.', '_').Replace("__", "_").TrimEnd(new char[] { '_' });
    }

    public static string GetRelationshipLinkFieldName(string sRelationshipKey)
    {
      return "Rel_" + RelationshipKeyToFieldName(sRelationshipKey) + "_Id";
    }

    public static string GetRelationshipDisplayFieldName(string sRelationshipKey)
    {
      return "Rel_" + RelationshipKeyToFieldName(sRelationshipKey) + "_Name";
    }

    /// <summary>
    /// A nullable GUID column sized like RecId, filled only on link and unlink events.
    /// </summary>
    private static FieldMetaData GetRelationshipLinkField(string sRelationshipKey, ISessionContext session)
    {
      string name = GetRelationshipLinkFieldName(sRelationshipKey);
      return new FieldMetaData
      {
        FieldName = name,
        System = true,
        IsBradalinOwned = true,
        IsLocalizable = false,
        DesignerName = name,
        DisplayName = name,
        Description = "This field stores RecId of linked/unlinked record",
        DataType = DBDataType.AutoGUID,
        Length = ODB.NewGuid(session.ApplicationID()).Length,
        Nullable = true,
        Stored = true
      };
    }

    /// <summary>
    /// A fixed 1000-character column for the linked record's display value.
    /// </summary>
    private static FieldMetaData GetRelationshipDisplayField(string sRelationshipKey)
    {
      string name = GetRelationshipDisplayFieldName(sRelationshipKey);
      return new FieldMetaData
      {
        FieldName = name,
        System = true,
        IsBradalinOwned = true,
        DesignerName = name,
        DisplayName = name,
        Description = "This field stores value of DisplayFieldRef field of the linked record",
        DataType = DBDataType.String,
        Length = 1000,
        Nullable = true,
        Stored = true
      };
    }
    
    /// <summary>
    /// Table refs whose updates can change the employee LoginID length and therefore invalidate the
    /// cached length.
    /// </summary>
    private static readonly HashSet<string> UserTableRefSet = new HashSet<string> { "Profile#Employee", "Bradalin_CompositeContract_Identity#" };

    /// <summary>
    /// Any other table ref returns at once. For a matching ref, only the application's cached
    /// length is deleted, and the next GetLoginLengthCache call recomputes it.
    /// </summary>
    public static void AfterTableUpdated(string tableRef, ISessionContext context, IConnection outerConnection = null)
    {
      if (!UserTableRefSet.Contains(tableRef))
        return;

      var heatCacheKey = new HeatCacheKey(HeatCacheItemType.Audit, context.ApplicationID(), "LoginIdLength");
      HeatCacheController.Cache.Delete(heatCacheKey.ToString());
    }

    /// <summary>
    /// A read-through cache keyed by application id. On a miss it reads LoginID's length from the
    /// employee table metadata and stores it with the default cache configuration.
    /// </summary>
    public static int GetLoginLengthCache(ISessionContext context)
    {
      string cacheKey = new HeatCacheKey(HeatCacheItemType.Audit, context.ApplicationID(), "LoginIdLength").ToString();
      if (HeatCacheController.Cache.TryGetValue(cacheKey, out object res))
        return (int)res;
      int loginLength = GetLoginIdFieldLength(context);
      HeatCacheController.Cache.Insert<object>(cacheKey, loginLength, new DefaultCacheConfiguration());
      return loginLength;
    }

    /// <summary>
    /// Throws when the employee table has no "LoginID" field, so audit table generation fails
    /// instead of guessing a length.
    /// </summary>
    private static int GetLoginIdFieldLength(ISessionContext session)
    { 
      string tableRef =  IdentityStore.GetCachedEmployeeTableRef(session);
      var table = Meta.Readonly.Get<ITableMetaData>(tableRef, session, null);
      if (!table.Fields.TryGetValue("LoginID", out var field))
        throw new Exception($"Unable to find 'LoginID' field in {table.DesignerName}.");
      return field.Length;
    }

    #region Description field

    /// <summary>
    /// The description is not stored (Stored = false). It is recalculated on every load by the
    /// "AuditHistoryDescription" function, which receives the audit table ref as a literal
    /// argument.
    /// </summary>
    private static void AddDescriptionField(TableMetaData auditTable)
    {
      var descriptionField = new FieldMetaData
      {
        FieldName = "AuditHistoryDescription",
        System = true,
        IsBradalinOwned = true,
        DesignerName = "AuditHistoryDescription",
        DisplayName = "AuditHistoryDescription",
        DataType = DBDataType.String,
        Nullable = false,
        Stored = false
      };

      // FieldRefs starts empty and is filled from the table's current fields just below.
      FieldCalculateRule descriptionCalculateRule = new FieldCalculateRule
      {
        Calculated = CalculatedType.CalculatedAllways,
        RecalculateOnLoad = true,
        CalculatedExpression = new ExpressionMetaData
        {
          Tree = new ExpressionMetaData.FunctionNode
            {
              Kind = ExpressionMetaData.NodeKind.FunctionCall,
              FunctionName = "AuditHistoryDescription",
              Arguments = new List<ExpressionMetaData.ExpressionNode>()
              {
                new ExpressionMetaData.LiteralNode { Value = auditTable.TableRef }
              }
            },
          FieldRefs = new List<string>()
        }
      };
      // Runs before the description field is added, so the description never lists itself among
      // its own inputs.
      foreach (FieldMetaData calcField in auditTable.Fields.Values)
        descriptionCalculateRule.CalculatedExpression.FieldRefs.Add(calcField.FieldName);

      // Fields and CalculatedRules both use Add, so this method can run only once per audit table.
      auditTable.Fields.Add(descriptionField.FieldName, descriptionField);
      auditTable.CalculatedRules.Add(descriptionField.FieldName, descriptionCalculateRule);
    }
    
    #endregion
    /// <summary>
    /// A nullable Bool flag that marks whether the audited field changed in the event.
    /// </summary>
    private static FieldMetaData GetChangeDBField(string sBaseTableField)
    {
      return new FieldMetaData
      {
        FieldName = GetChangeFieldName(sBaseTableField),
        DesignerName = GetChangeFieldName(sBaseTableField),
        DisplayName = GetChangeFieldName(sBaseTableField),
        Description = "",
        DataType = DBDataType.Bool,
        Nullable = true,
        Stored = true
      };
    }

    /// <summary>
    /// Walks the audited list in order and keeps only names that are real fields. Relationship keys
    /// such as "Task#.Parent" are not in Fields and are skipped here. A listed field that is not
    /// stored throws, because an audit needs a stored column to copy.
    /// </summary>
    public static List<FieldMetaData> GetAuditedFields(TableMetaData baseTable)
    {
      List<FieldMetaData> ret = new List<FieldMetaData>();
      if (baseTable.AuditedFieldsAndRelationships == null || !baseTable.AuditedFieldsAndRelationships.Any())
        return ret;
      List<string> curTable = new List<string>();
      List<string> currencyOrTimezoneFields = new List<string>();
      // Money fields are collected for their "_Currency" companion. DateTimeWithTimeZone and Date
      // fields are collected for their "_timezone" companion.
      foreach (string sFieldRef in baseTable.AuditedFieldsAndRelationships)
      {
        if (baseTable.Fields.TryGetValue(sFieldRef, out FieldMetaData fld))
        {
          if (!fld.Stored)
            throw new ApplicationException(S._S("Field \"{0}\" is marked as Audited but not stored in DB", null, fld.FieldName));
          ret.Add(fld);
          if (fld.DataType == DBDataType.Money)
            curTable.Add(sFieldRef);
          else if (fld.DataType == DBDataType.DateTimeWithTimeZone || fld.DataType == DBDataType.Date)
            currencyOrTimezoneFields.Add(sFieldRef);
        }
      }
      // A companion such as "Amount_Currency" is appended only if it exists in the table and is
      // not already audited in its own right. This avoids adding the same field twice.
      if (curTable.Any() || currencyOrTimezoneFields.Any())
      {
        HashSet<string> auditedFieldsAndRelationships = new HashSet<string>(baseTable.AuditedFieldsAndRelationships);
        foreach (string currencyField in curTable)
        {
          // An "Amount" field maps to "Amount_Currency". Unlike the listed fields, companions are
          // not checked for Stored.
          string currencyFieldName = $"{currencyField}_Currency";
          // Если в списке аудита нет филда Currency, но он есть в таблице - добавляем для аудита
          if (!auditedFieldsAndRelationships.Contains(currencyFieldName) && baseTable.Fields.TryGetValue(currencyFieldName, out FieldMetaData currencyAuditField))
          {
            ret.Add(currencyAuditField);  // добавляем филд Currency, иначе он не будет добавлен в аудит
          }
        }
        foreach (string tzoneField in currencyOrTimezoneFields)
        {
          string tzoneFieldName = $"{tzoneField}_timezone";
          if (!auditedFieldsAndRelationships.Contains(tzoneFieldName) && baseTable.Fields.TryGetValue(tzoneFieldName, out FieldMetaData tzoneAuditField))
          {
            ret.Add(tzoneAuditField);
          }
        }
      }
      return ret;
    }

    /// <summary>
    /// For a group base table, this merges the audited fields of every table whose TableRef starts
    /// with the base ref, excluding the base itself. The first field seen under a name wins, with
    /// the base table taking priority. Other tables use the single-table overload.
    /// </summary>
    public static List<IFieldMetaData> GetGroupAuditedFields(ITableMetaData baseTable, ISessionContext context)
    {
      if (baseTable.IsGroupBase())
      {
        Dictionary<string, IFieldMetaData> dict = GetAuditedFields(baseTable).ToDictionary(fld => fld.FieldName);
        // The Where clause drops names already present, so dict.Add never meets a duplicate from a
        // subtype.
        foreach (IFieldMetaData field in Meta.Readonly.GetAll<ITableMetaData>(context, r => 
            SQLFunctions.Like(r.tf["t.TableRef"], baseTable.TableRef + "%") && r.tf["t.TableRef"] != baseTable.TableRef).SelectMany(GetAuditedFields).Where(f => !dict.ContainsKey(f.FieldName)).Select(f => f))
          dict.Add(field.FieldName, field);

        return dict.Values.ToList();
      }
      else
      {
        return GetAuditedFields(baseTable);
      }
    }

    /// <summary>
    /// This overload follows the table's field order rather than the audited-list order, and it
    /// does not add currency or timezone companions. The read-only group path uses this version.
    /// </summary>
    public static List<IFieldMetaData> GetAuditedFields(ITableMetaData baseTable)
    {
      List<IFieldMetaData> ret = new List<IFieldMetaData>();
      IEnumerable<IFieldMetaData> fields = baseTable.Fields.Values;
      IReadOnlyList<string> auditedFieldsAndRelationships = baseTable.AuditedFieldsAndRelationships;
      if (auditedFieldsAndRelationships == null || auditedFieldsAndRelationships.Count == 0)
        return ret;

      foreach (IFieldMetaData fld in fields)
      {
        if (auditedFieldsAndRelationships.Contains(fld.FieldName))
        {
          if (!fld.Stored)
            throw new ApplicationException(S._S("Field \"{0}\" is marked as Audited but not stored in DB", null, fld.FieldName));
          ret.Add(fld);
        }
      }
      return ret;
    }

    /// <summary>
    /// The same group expansion as for fields, but relationship keys are merged through a HashSet,
    /// so duplicates across subtypes appear once.
    /// </summary>
    public static List<string> GetGroupAuditedRelationshipsKeys(ITableMetaData baseTable, ISessionContext context)
    {
      if (baseTable.IsGroupBase())
      {
        HashSet<string> ret = new HashSet<string>(GetAuditedRelationshipsKeys(baseTable));
        ret.AddRange(Meta.Readonly.GetAll<ITableMetaData>(context, r => 
            SQLFunctions.Like(r.tf["t.TableRef"], baseTable.TableRef + "%") && r.tf["t.TableRef"] != baseTable.TableRef).SelectMany(GetAuditedRelationshipsKeys));

        return ret.ToList();
      }
      else
      {
        return GetAuditedRelationshipsKeys(baseTable);
      }
    }

    /// <summary>
    /// Any audited entry containing "." counts as a relationship key, which separates it from a
    /// plain field name.
    /// </summary>
    public static List<string> GetAuditedRelationshipsKeys(ITableMetaData baseTable)
    {
      List<string> ret = new List<string>();
      if (baseTable.AuditedFieldsAndRelationships == null || baseTable.AuditedFieldsAndRelationships.Count == 0)
        return ret;
      ret.AddRange(baseTable.AuditedFieldsAndRelationships.Where((relKey) => relKey.Contains(".")));
      return ret;
    }

    /// <summary>
    /// Returns the audited key that matches the relationship, or null when nothing is audited or
    /// nothing matches. The full related TableRef is tried first, for example "Task#Sub.Parent".
    /// </summary>
    public static string GetAuditedRelationshipIndexAndKey(ITableMetaData table, ITableMetaData relatedTable, string sRelationshipTag, ISessionContext context)
    {
      ITableMetaData baseTable;
      List<string> auditedFieldsAndRelationships = AuditHistory.GetAuditedFieldsAndRelationships(table, context, out baseTable);
      if (auditedFieldsAndRelationships == null || auditedFieldsAndRelationships.Count == 0)
        return null;

      string sRelTableRef = relatedTable.TableRef + "." + sRelationshipTag;
      for (int i = 0; i < auditedFieldsAndRelationships.Count; i++)
      {
        if (auditedFieldsAndRelationships[i] == sRelTableRef)
          return sRelTableRef;
      }

      // Falls back to the related table's base form, for example "Task#.Parent", so a key written
      // against the base table still matches.
      sRelTableRef = relatedTable.TableName + "#." + sRelationshipTag;
      for (int i = 0; i < auditedFieldsAndRelationships.Count; i++)
      {
        if (auditedFieldsAndRelationships[i] == sRelTableRef)
          return sRelTableRef;
      }

      return null;
    }
  }
}
