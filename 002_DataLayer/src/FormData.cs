/*
 * Builds the data a form service returns: default values for a new object or form, and the stored
 * record shown in a dependent form under a master object. GetFormDefaultData gathers field names
 * from the main form's controls, and from any child design forms found in a layout view. It then
 * runs one default-value pass over all of them. On the dependent path, GetDependentFormName picks
 * the form from the layout's form map, and AddDependentWhere restricts the query to the master
 * object. FindDependentFormData then reads the first matching row, falling back to the master row
 * when toolbar fields need it. Every public entry point wraps its result in a FormServiceResult.
 */
using DataLayer.Conversions;
using DataLayer.Exceptions;
using DataLayer.ExtensionMethods;
using DataLayer.Extensions;
using DataLayer.Scripts;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
  public static class FormData
  {
    /// <summary>
    /// Computes defaults for a bare object with no form metadata. The field keys held by the
    /// query's first table after AddTable are the field set, and no overridings or form contexts
    /// are passed.
    /// </summary>
    public static FormServiceResult GetObjectDefaultData(string objectType, string objectId, DependentInfo dependentInfo, DataModel masterData, ISessionContext sessionContext)
    {
      ObjectQuery formQuery = new ObjectQuery(sessionContext);
      ObjectTable formTable = formQuery.AddTable(objectType);
      HashSet<string> allFormFields = new HashSet<string>(formQuery.FirstTable.Fields.Keys);
      DataModel defaults = ObjectSave.GetDefaultValues(sessionContext, objectType, objectId, allFormFields, dependentInfo, masterData, null);
      FormDef unusedFormDef = new FormDef();

      return new FormServiceResult(objectId, unusedFormDef) { Data = defaults };
    }

    /// <summary>
    /// Computes defaults for a new record shown through a named form. When a layout is given, child
    /// design forms for the same object type are added to the field set. Missing layout or table
    /// metadata raises MetadataException.
    /// </summary>
    public static FormServiceResult GetFormDefaultData(string formName, string objectType, string objectId, DependentInfo dependentInfo, DataModel masterData, string layoutName, string viewName, Dictionary<string, string> overridings, ISessionContext sessionContext)
    {
      ObjectQuery formQuery = new ObjectQuery(sessionContext) { ReturnComplexTypes = true };
      HashSet<string> allFormFields = new HashSet<string>();
      List<FormDef> formDefs = new List<FormDef>();
      // formQuery is passed to the main FormDef; its FirstTable field keys are merged into
      // allFormFields later.
      FormDef mainFormDef = new FormDef(sessionContext, formName, Meta.Readonly.Get<IFormMetaData>(formName, sessionContext, null), formQuery);
      formDefs.Add(mainFormDef);

      FormServiceResult result = new FormServiceResult(objectId, mainFormDef);

      //get an optional child form definitions for the new form from the case layout
      if (!string.IsNullOrEmpty(layoutName))
      {
        ILayoutMetaData layoutMeta = Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext, null);
        if (null == layoutMeta)
          throw new MetadataException(S._E("Layout {0} was not found.", layoutName));

        TableMetaData layoutTableMeta = Meta.Readonly.Get<TableMetaData>(layoutMeta.TableRef, sessionContext, null);
        if (null == layoutTableMeta)
          throw new MetadataException(S._E("Object metadata for the {0} object was not found.", layoutMeta.TableRef));

        TableMetaData objectTableMeta = Meta.Readonly.Get<TableMetaData>(objectType, sessionContext, null);
        if (null == objectTableMeta)
          throw new MetadataException(S._E("Object metadata for the {0} object was not found.", objectType));
        //Layout tableRef can be the generic object and objectType can be the contract so use isSameType to validate it's not the same type
        if (null != layoutMeta && layoutTableMeta.IsSameType(objectTableMeta))
        {
          // Only detail views whose name equals viewName are considered, and the break below stops
          // after the first one.
          foreach (IFormViewMetaData layoutView in layoutMeta.Views.Where(delegate (IViewMetaData view) { return ((view.Type == LayoutViewType.DetailView) && (view.Name == viewName)); }).Cast<IFormViewMetaData>())
          {
            foreach (IFormViewChildPanelMetaData childPanel in layoutView.ChildPanels)
            {
              // A panel contributes only when it shows objectType itself through a relationship to
              // itself and maps objectType to a design form. For example, objectType "X" with a
              // panel TableRef "X" and MainForms {"X": "F"} adds form F.
              if (childPanel.TableRef == objectType && childPanel.IsRelationshipToItself() &&
                null != childPanel.MainForms && childPanel.MainForms.ContainsKey(objectType))
              {
                string childDesignFormName = childPanel.MainForms[objectType];
                if (!string.IsNullOrEmpty(childDesignFormName))
                {
                  IFormMetaData childDesignFormMeta = Meta.Readonly.Get<IFormMetaData>(childDesignFormName, sessionContext, null);
                  if (null != childDesignFormMeta)
                  {
                    // Child control fields go into the same set as the main form's fields, so one
                    // GetDefaultValues call fills both forms.
                    foreach (KeyValuePair<string, IFormControlMetaData> pair in childDesignFormMeta.Controls)
                      pair.Value.AllFields(allFormFields);

                    // The child form gets its own query, so only its control fields, gathered
                    // above, enter allFormFields.
                    ObjectQuery childFormQuery = new ObjectQuery(sessionContext);
                    FormDef childFormDef = new FormDef(sessionContext, childDesignFormName, childDesignFormMeta, childFormQuery);
                    formDefs.Add(childFormDef);
                  }
                }
              }
            }

            break;//it's sufficient to get child panel info from the 1st layout view only
          }
        }
      }//if child forms are required to be created in addition to the main form

      foreach (KeyValuePair<string, FormControlMetaData> pair in mainFormDef.FormMeta.Controls)
        pair.Value.AllFields(allFormFields);

      // Adds fields registered on the main query's first table that are not referenced by any
      // control.
      allFormFields.UnionWith(formQuery.FirstTable.Fields.Keys);
      // Only forms with FormAllowView set are passed to the default calculation as form contexts.
      List<string> formContextNames = formDefs.Where(f => f.FormAllowView).Select(f => f.FormMeta.Name).ToList();
      DataModel defaults = ObjectSave.GetDefaultValues(sessionContext, objectType, objectId, allFormFields, dependentInfo,
        masterData, overridings, formContextNames.ToArray());
      result.Data = defaults;
      // Metadata is cleared only after the control walk above has read it.
      result.Def.ClearMeta();
      return result;
    }

    /// <summary>
    /// Loads the dependent form's definition and data and applies read-only post-processing. When
    /// the chosen form is the one the caller names as current, the result drops the form metadata.
    /// </summary>
    public static FormServiceResult GetDependentFormData(DependentInfo dependentInfo, string currentFormName, string childTableRef, Dictionary<string, string> formMap, string[] toolbarExprFields, ISessionContext sessionContext)
    {
      FormServiceResult result = GetDependentFormDefAndData(dependentInfo, childTableRef, formMap, toolbarExprFields, sessionContext);
      result.PostReadOnlyProcessing();
      if (currentFormName == result.Def.FormMeta.Name)
        result.Def.ClearMeta();
      return result;
    }

    /// <summary>
    /// Used by AddDependentWhere when a reverse self-relationship cannot be found.
    /// </summary>
    private static readonly LogAccess _logger = new LogAccess();

    //doesn't return the form definition. Only row ID
    public static string GetDependentFormObjectId(DependentInfo dependentInfo, string childTableRef, Dictionary<string, string> formMap, ISessionContext sessionContext)
    {
      string formName = GetDependentFormName(dependentInfo, childTableRef, formMap, sessionContext);
      IFormMetaData formMeta = Meta.Readonly.Get<IFormMetaData>(formName, sessionContext, null);
      ObjectQuery formQuery = new ObjectQuery(sessionContext) { ReturnComplexTypes = true };
      formQuery.InitializeContractLinkFieldCompositeTypeMapping(dependentInfo.MasterObjectTableRef, dependentInfo.MasterObjectId);
      // FindDependentFormData reads q.FirstTable, so the query must be populated through this
      // FormDef before the call.
      FormDef unusedFormDef = new FormDef(sessionContext, formName, formMeta, formQuery);
      string objectId = null;
      FindDependentFormData(dependentInfo, formQuery, ref objectId, new string[0], sessionContext);
      return objectId;
    }

    /// <summary>
    /// Picks the form, builds its FormDef over a complex-type query, and reads the first dependent
    /// row. It then converts field values and marks interface-typed relationships. When the form
    /// disallows viewing, no query runs and both the data and objectId stay null.
    /// </summary>
    public static FormServiceResult GetDependentFormDefAndData(DependentInfo dependentInfo, string childTableRef, Dictionary<string, string> formMap, string[] toolbarExprFields, ISessionContext sessionContext)
    {
      //determine the form based on the type selector field, pass the proper form name into the constructor
      string formName = GetDependentFormName(dependentInfo, childTableRef, formMap, sessionContext);
      IFormMetaData formMeta = Meta.Readonly.Get<IFormMetaData>(formName, sessionContext, null);

      //prefetch optionlists for readonly forms that amy use them in custom scripts
      ValidationListDataController.PreFetchValidationListsMetadata(formMeta, sessionContext);
      ObjectQuery formQuery = new ObjectQuery(sessionContext) { ReturnComplexTypes = true };
      formQuery.InitializeContractLinkFieldCompositeTypeMapping(dependentInfo.MasterObjectTableRef, dependentInfo.MasterObjectId);
      FormDef formDef = new FormDef(sessionContext, formName, formMeta, formQuery);
      string objectId = null;
      DataModel defaults = formDef.FormAllowView ? FindDependentFormData(dependentInfo, formQuery, ref objectId, toolbarExprFields,
        sessionContext) : null;

      //fix up values
      ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(formMeta.TableRef, sessionContext, null);
      // Defaults is passed by ref and may still be null here.
      FieldDataConversions.TryConvertFormFieldValues(formMeta, table, sessionContext, ref defaults);
      if (defaults != null)
      {
        // Each related object whose table is an interface type gets a CompositeContract entry
        // naming that table, e.g. {"CompositeContract": "SomeInterfaceTable"}.
        foreach (KeyValuePair<string, SerializableDictionary<string, string>> o in defaults.ObjectRelationships)
        {
          string objTableRef = defaults.Objects[o.Key].TableRef;
          ITableMetaData linkedTable = Meta.Readonly.Get<ITableMetaData>(objTableRef, sessionContext, null);
          if (linkedTable.ObjectType == ObjectType.Interface)
          {
            o.Value["CompositeContract"] = linkedTable.TableName;
          }
        }

        // An audit view record is written only when data was found and the form requests auditing.
        // It uses the key read by the query.
        if (formMeta.AuditObjectViews)
          GlobalAuditLog.InsertGlobalAuditLogRecord(sessionContext, GALEventType.View, childTableRef, objectId, null, GALSubObjectClass.Form, formMeta.Name);
      }

      return new FormServiceResult(objectId, formDef) { Data = defaults };
    }

    /// <summary>
    /// Chooses the form name from formMap. With one entry, its value is returned whatever its key.
    /// With none, it throws. Otherwise, the first child row's type selector value picks the entry
    /// keyed by group table ref plus type. For example, group "Incident" with type "Request" looks
    /// up key "IncidentRequest".
    /// </summary>
    private static string GetDependentFormName(DependentInfo dependentInfo, string childTableRef, Dictionary<string, string> formMap, ISessionContext sessionContext)
    {
      if (1 == formMap.Count)
      {
        foreach (KeyValuePair<string, string> pair in formMap)
          return pair.Value;
      } //only one alternative form is available for the child tab

      if (0 == formMap.Count)
        throw new Exception(S._S("GetDependentFormName: no forms for {0} child tab are specified in the layout definition", childTableRef));

      //determine the form based on the type selector field, pass the proper form name into the constructor
      ITableMetaData childTable = Meta.Readonly.Get<ITableMetaData>(childTableRef, sessionContext, null);
      // Without a type selector field there is no way to choose among several forms, so this
      // throws.
      if (string.IsNullOrEmpty(childTable.TypeSelectorFieldRef))
        throw new Exception(S._S("GetDependentFormName: type selector field is empty in {0} business object - impossible to select appropriate form", childTable.DesignerName));

      // The query targets the group table, so the type selector and primary key are read from it.
      ObjectQuery q = new ObjectQuery(sessionContext);
      string groupTableRef = childTable.GetGroupTableRef();
      ObjectTable groupTable = q.AddTable(groupTableRef);
      ObjectField typeField = q.AddField(groupTable.TableKey, childTable.TypeSelectorFieldRef, null);
      ObjectField idField = q.AddField(groupTable.TableKey, childTable.PrimaryKeyFieldRef, null);
      AddDependentWhere(dependentInfo, q, sessionContext);

      string type = null;
      string id = "";
      bool dataFound = false;

      using (q.Connection = new Connection(sessionContext))
      {
        // Only the first record matters; the id is kept solely for the error message below.
        foreach (Record r in q)
        {
          type = (string) r.of[typeField];
          id = (string) r.of[idField];
          dataFound = true;
          break;
        }
      } //connection

      if (!dataFound)
      {
        // With no child row, the first entry in the map's enumeration order is returned.
        foreach (KeyValuePair<string, string> pair in formMap)
          return pair.Value; //relationship to self: try to return default form, when no data exists (e.g. single child)
      }

      if (String.IsNullOrEmpty(type))
        throw new Exception(S._S("GetDependentFormName: type selector field is empty for child record {0} RecID {1}", childTable.DesignerName, id));

      // Plain concatenation with no separator, so formMap keys must be written the same way.
      string key = groupTableRef + type;
      string formName;
      if (!formMap.TryGetValue(key, out formName))
        throw new Exception(S._S("GetDependentFormName: no form specified for child BO {0} in the layout", key));
      return formName;
    }

    /// <summary>
    /// Adds the master restriction to q and returns the joined master table. With neither a
    /// relationship tag nor a Rel2 name, it filters q's own primary key by MasterObjectId and
    /// returns null. A tag produces an inner join through that relationship, and a Rel2 name
    /// produces an inner join through its reverse specifier.
    /// </summary>
    internal static ObjectTable AddDependentWhere(DependentInfo dependentInfo, ObjectQuery q, ISessionContext sessionContext)
    {
      if ((null == dependentInfo.RelationshipTag) && (null == dependentInfo.DependentRel2Name))
      {
        q.AddWhere(r => r.of[q.FirstTable.TableKey, q.FirstTable.Table.PrimaryKeyFieldRef] == dependentInfo.MasterObjectId);
        return null;
      }

      ITableMetaData masterTable = Meta.Readonly.Get<ITableMetaData>(dependentInfo.MasterObjectTableRef, sessionContext, null);
      if (null == masterTable)
        throw new Exception(S._S("Unable to find object definition {0}.", dependentInfo.MasterObjectTableRef));

      if (dependentInfo.RelationshipTag != null)
      {
        ITableMetaData priTable = Meta.Readonly.Get<ITableMetaData>(q.FirstTable.Table.TableRef, sessionContext, null);
        IRelationshipMetaData priRelMeta = masterTable.FindRelationship(sessionContext, priTable, dependentInfo.RelationshipTag, null);
        string relTag = dependentInfo.RelationshipTag;

        // A self-relationship read against its normal direction is swapped for its reverse
        // relationship, so the join runs from the child side.
        if (priRelMeta.IsSelfRelationship(masterTable) && !priRelMeta.IsNormalDirection())
        {
          // Need to use the actual self-relationship directly and reverse the direction.
          IRelationshipMetaData revRelMeta = priRelMeta.FindReverseSelfRelationship(masterTable, sessionContext);
          if (revRelMeta == null)
          {
            // If no reverse exists, the error is logged and the original relationship is used, so
            // the query still runs.
            _logger.LogError("DAT-LYR-001150", SubSystemID.DataLayer, LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), $"Unable to find reverse self-relationship for {masterTable.DesignerName}.{priRelMeta.DesignerName}.");
            revRelMeta = priRelMeta;
          }
          relTag = revRelMeta.Tag;
        }

        // Inner join: child rows without this master are excluded before the key filter.
        ObjectTable masterTableMap = q.AddRelatedTable(null, dependentInfo.MasterObjectTableRef, q.FirstTable, relTag, QueryJoinKind.Inner, null);
        q.AddWhere(r => r.of[masterTableMap, masterTableMap.Table.PrimaryKeyFieldRef] == dependentInfo.MasterObjectId);
        return masterTableMap;
      }
      if (dependentInfo.DependentRel2Name != null)
      {
        RelatedTableSpecifier masterRel2 = RelatedTableSpecifier.MakeRel2(masterTable, dependentInfo.DependentRel2Name);
        RelatedTableSpecifier priRel2 = RelatedTableSpecifier.CreateReverseRelatedTableSpecifier(sessionContext, masterTable.TableRef, masterRel2);
        ObjectTable masterTableMap = q.AddRel2Table(null, priRel2.Rel2Name, q.FirstTable, QueryJoinKind.Inner);
        q.AddWhere(r => r.of[masterTableMap, masterTableMap.Table.PrimaryKeyFieldRef] == dependentInfo.MasterObjectId);
        return masterTableMap;
      }
      return null;
    }

    /// <summary>
    /// Restricts q to the master, adds any toolbar expression fields, and reads the first record
    /// into a DataModel, setting objectId from its primary key. If no record is found but toolbar
    /// fields were requested through a joined master, the master row is read instead and objectId
    /// stays null.
    /// </summary>
    public static DataModel FindDependentFormData(DependentInfo dependentInfo, ObjectQuery q, ref string objectId, string[] toolbarExprFields, ISessionContext sessionContext)
    {
      DataModel defaults = null;
      ObjectTable masterTableMap = AddDependentWhere(dependentInfo, q, sessionContext);

      if ((toolbarExprFields != null) && (toolbarExprFields.Length > 0))
      {
        // Toolbar expressions are only resolved through RelationshipTag joins; Rel2 joins throw
        // here.
        if (dependentInfo.DependentRel2Name != null)
          throw new NotImplementedException("Rel2 not supported in dependent forms expressions.");

        // Fields prefixed with the master relationship are moved to the joined master table. For
        // example, MasterObjectTableRef "Account" with tag "R1" gives the prefix "[Account.R1]",
        // so "[Account.R1]Owner" becomes field "Owner" on masterTableMap. Matching ignores case.
        string masterRel = dependentInfo.RelationshipTag != null ? "[" + dependentInfo.MasterObjectTableRef + "." + dependentInfo.RelationshipTag + "]" : null;
        foreach (string f in toolbarExprFields)
        {
          if (masterTableMap != null && masterRel != null && f.StartsWith(masterRel, StringComparison.OrdinalIgnoreCase))
            q.AddField(masterTableMap.TableKey, f.Substring(masterRel.Length), null);
          else
            q.AddField(q.FirstTable.TableKey, f, null);
        }
      }

      DataLayer.ODB.FilterBradalinAdmin(q, null);

      // Pure values are fetched when the session does not use the default language pack.
      bool fetchPureValues = !sessionContext.IsDefaultLanguagePack();
      // External data for the dependent table is synchronised before the query reads it.
      ScriptUtility.SyncExternalDataIfNeeded(sessionContext, null, q.FirstTable.Table.TableRef, dependentInfo);
      using (q.Connection = new Connection(sessionContext))
      {
        // Only the first matching record is used; with several dependents, the order the query
        // returns decides which one.
        foreach (Record r in q)
        {
          defaults = new DataModel(r, fetchPureValues);
          objectId = r.of[q.FirstTable.TableKey, q.FirstTable.Table.PrimaryKeyFieldRef].GetString();
          break;
        }
      } //connection

      // Fallback so toolbar expressions on master fields can still be evaluated when no dependent
      // row exists.
      if ((defaults == null) && (toolbarExprFields != null) && (toolbarExprFields.Length > 0) && (masterTableMap != null))
      {
        ObjectQuery q2 = new ObjectQuery(sessionContext);
        q2.AddTable(dependentInfo.MasterObjectTableRef);
        ObjectField recId = q2.AddField(dependentInfo.MasterObjectTableRef, masterTableMap.Table.PrimaryKeyFieldRef, null);
        q2.AddWhere(r => r.of[recId] == dependentInfo.MasterObjectId);

        // Re-adds every field registered on the joined master table, including the stripped
        // toolbar fields, so the fallback model carries the same master columns.
        foreach (KeyValuePair<string, ObjectField> f in masterTableMap.Fields)
          q2.AddField(dependentInfo.MasterObjectTableRef, f.Value.Field.FieldName, null);

        DataLayer.ODB.FilterBradalinAdmin(q2, null);

        using (q2.Connection = new Connection(sessionContext))
          defaults = q2.Select(r => new DataModel(r, fetchPureValues)).FirstOrDefault();
      }

      return defaults;
    }
  }
}
