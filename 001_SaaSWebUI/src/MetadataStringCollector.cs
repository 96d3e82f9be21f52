/*
 * Gathers user-visible text from stored metadata definitions and database rows into the shared
 * LocalizationStringList, tagging each string with a DbLocationDef that records where it came
 * from. CollectStrings opens one connection and drives DbStringExtractionStep through numbered
 * steps in order until a step reports it was the last. Each step checks the MetadataDef flags and,
 * if its kind is selected, runs one collector. Collectors either query a definitions table row by
 * row or enumerate read-only metadata objects. All of them add strings through AddUniqueString and
 * log a per-source count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DataLayer;
using static DataLayer.MetaDataLocalization;
using HEAT.ObjectMatching.Models;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using ServiceManager.Logging;

namespace SaaS.WebUI {
  public class MetadataStringCollector {

    /// <summary>
    /// One logger shared by all instances; used only for the per-source string totals.
    /// </summary>
    private static readonly LogAccess _logger = new LogAccess();
    private Dictionary<string, StringsGridRow> _rows;

    public ISessionContext Context { get; private set; }
    public MetaDataEntities MetadataDef { get; private set; }
    /// <summary>
    /// Sink for every collected string; each collector adds to it through AddUniqueString together
    /// with a location descriptor.
    /// </summary>
    public LocalizationStringList LocalizationStrings { get; protected set; }
    /// <summary>
    /// Progress texts, one per step index; CollectStrings loops over this array, so its length
    /// bounds how many step numbers can be tried, and the position of each entry matches the step
    /// number passed to DbStringExtractionStep.
    /// </summary>
    public string[] NextStepDescription = new string[] {
      "Collecting validation list values",
      "Collecting names of quick actions",
      "Collecting table metadata strings",
      "Collecting form metadata strings",
      "Collecting list metadata strings",
      "Collecting object layout metadata strings",
      "Collecting role window strings ",
      "Collecting saved searches names",
      "Collecting Dashboard strings" ,
      "Collecting Dashboard part strings",
      "Collecting Top/Bottom links",
      "Collecting Role display names",
      "Collecting Object Matching strings",
      "Collecting filter metadata strings",
      "Extraction completed !"
    };


    /// <summary>
    /// Only stores its arguments; no database work happens until CollectStrings is called.
    /// </summary>
    public MetadataStringCollector(ISessionContext ctx, LocalizationStringList strings, MetaDataEntities def) {
      this.MetadataDef = def;
      this.Context = ctx;
      this.LocalizationStrings = strings;
    }

    /// <summary>
    /// Step numbers start at 0 and rise by one per description. Step 13 reports wasLastStep, so the
    /// loop returns there and the fifteenth description is never passed as a step number. The
    /// connection is disposed when the method returns.
    /// </summary>
    public void CollectStrings() {
      int i = 0;
      using (var conn = new Connection(this.Context)) {
        foreach (var step in this.NextStepDescription) {
          // The same connection object is handed to every step, so all of them read through it.
          var result = this.DbStringExtractionStep(this.Context, conn, i++);
          if (result.wasLastStep)
            return;
        }
      }
    }

    /// <summary>
    /// Runs one numbered step and reports progress. A step runs its collector only when MetadataDef
    /// has All or that step's own flag set. Steps 0 and 9 do no work. For example, step 13 returns
    /// stepsCompleted 14 and wasLastStep true, while step 7 returns 8 and false.
    /// </summary>
    public NextStepDescription DbStringExtractionStep(ISessionContext ctx, IConnection conn, int stepNumber) {
      var nextStep = false;
      try {
        var stringLoad = this.MetadataDef;
        switch (stepNumber) {
          case 0:
            nextStep = false;
            break;

          // step 2         
          case 1:
            // All takes precedence; a specific flag selects just this kind.
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.QuickAction)))
              this.CollectAllQuickActions(conn, ctx);
            nextStep = false;
            break;

          // step 3 - table definitions
          case 2:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.TableMetaData)))
              this.CollectAllMetaDataEntities<ITableMetaData>(ctx, conn, DbLocation.TableMetaData);
            nextStep = false;
            break;

          // step 4 - form definitions
          case 3:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.FormMetaData)))
              this.CollectAllMetaDataEntities<IFormMetaData>(ctx, conn, DbLocation.FormMetaData);
            nextStep = false;
            break;

          // step 5 - list definitions
          case 4:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.GridMetaData)))
              this.CollectAllMetaDataEntities<IGridMetaData>(ctx, conn, DbLocation.GridMetaData);
            nextStep = false;
            break;

          // step 6 - object layout definitions
          case 5:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.ObjectLayoutMetaData)))
              this.CollectAllMetaDataEntities<ILayoutMetaData>(ctx, conn, DbLocation.LayoutMetaData);
            nextStep = false;
            break;

          // step 7 - role definitions
          case 6:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.RoleMetaData)))
              this.CollectAllMetaDataEntities<IRoleWindowOptions>(ctx, conn, DbLocation.RoleWindowMetaData);
            nextStep = false;
            break;

          // step 8 - saved searches
          case 7:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.SavedSearches)))
              this.CollectAllSavedSearches(ctx, conn);
            nextStep = false;
            break;

          // dashboard strings
          case 8:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.Dashboards)))
              this.CollectAllDashboards(ctx, conn);
            nextStep = false;
            break;

          // dashboard part strings
          case 9:
            nextStep = false;
            break;

          // Step 10 collects branding option metadata.
          case 10:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.Branding)))
              this.CollectAllMetaDataEntities<IBrandingOptions>(ctx, conn, DbLocation.BrandingOptions);
            nextStep = false;
            break;

          case 11:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.RoleDisplayNames)))
              this.CollectRoleDisplayName(ctx, conn);
            nextStep = false;
            break;
          case 12:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.ObjectMatchings)))
              this.CollectObjectMatchings(ctx, conn);
            nextStep = false;
            break;

          // filter definitions
          case 13:
            if (stringLoad.IsFlagSet(MetaDataEntities.All) || (stringLoad.IsFlagSet(MetaDataEntities.FilterMetaData)))
              this.CollectAllMetaDataEntities<IBusinessObjectFilterMetaData>(ctx, conn, DbLocation.FilterMetaData);
            // Only this step ends the sequence; CollectStrings stops on it.
            nextStep = true;
            break;

          default:
            // A number outside 0 to 13 falls here, and the catch below rewraps it like any other
            // failure.
            throw new Exception(string.Format("Invaid extraction step {0}", stepNumber));
        }

      }
      catch (Exception e) {
        // Every failure, including one raised by a collector, becomes a new Exception whose
        // message embeds only the original message text.
        throw new Exception(string.Format("Metadata string extraction was failed with the following message: '{0}'", e.Message));
      }

      return new NextStepDescription {
        stepsCompleted = stepNumber + 1,
        wasLastStep = nextStep
      };
    }



    /// <summary>
    /// Reads every quick action row and records its name, group and confirmation message. It then
    /// deserializes the Definition only when the ActionType text parses to a QuickActionType. When
    /// parsing fails, the metadata stays null and CollectQuickActionMeta returns at once.
    /// </summary>
    private void CollectAllQuickActions(IConnection connection, ISessionContext ctx) {
      var query = new Query {
        Connection = connection
      };

      query.AddTable("Frs_def_quick_actions");
      query.AddFields("Id", "Name", "GroupName", "Definition", "ExecConfirmMsg", "ActionType");

      foreach (var rec in query) {
        // The row Id becomes ObjectRef for every string found under this action, including those
        // of nested composite actions.
        var recId = rec.tf["Id"].GetString();
        var groupName = rec.tf["GroupName"].FetchString();
        var name = rec.tf["Name"].FetchString();
        var execConfirmMsg = rec.tf["ExecConfirmMsg"].FetchString();
        this.CollectQuickActionProperties(recId, name, groupName, execConfirmMsg);
        var actType = rec.tf["ActionType"].FetchString();
        QuickActionType quickActionType;
        QuickActionMetaData quickActionMeta = null;
        if (Enum.TryParse(actType, out quickActionType)) {
          quickActionMeta = this.DeserializeActionType((string)rec.tf["Definition"], actType);
        }
        this.CollectQuickActionMeta(recId, quickActionType, quickActionMeta, string.Empty, connection, ctx);
      }
    }


    /// <summary>
    /// Adds type-specific strings for one action. actionPrefix is empty for a top-level action and
    /// "actions/&lt;i&gt;/" for a child of a composite. This lets the same row Id carry distinct
    /// property paths; for example, a child at index 2 gives
    /// "actions/2/FieldValues/Priority/ExpressionText".
    /// </summary>
    private void CollectQuickActionMeta(string id, QuickActionType quickActionType, QuickActionMetaData quickActionMeta, string actionPrefix,
      IConnection connection, ISessionContext ctx) {
      if (quickActionMeta == null)
        return;
      switch (quickActionType) {
        case QuickActionType.Template: {
            // Template field values use the template metadata's own Id as ObjectRef rather than
            // the row id passed in.
            this.CollectTemplateFieldValues((TemplateItemActionMetaData)quickActionMeta, connection, ctx);
            break;
          }
        case QuickActionType.UpdateObject: {
            var act = (UpdateObjectActionMetaData)quickActionMeta;
            if (!string.IsNullOrEmpty(act.Description))
              this.LocalizationStrings.AddUniqueString(act.Description, new DbLocationDef {
                DbLocation = DbLocation.QuickAction,
                PropertyName = "Description",
                FieldName = null,
                ObjectRef = id,
                TableName = "Frs_def_quick_actions"
              });
            this.AddTemplateFieldValues(act.FieldValues, id, actionPrefix + "FieldValues/{0}/ExpressionText", quickActionMeta.TableRef, connection, ctx);
            break;
          }
        case QuickActionType.InsertChildObject: {
            var act = (InsertChildObjectActionMetaData)quickActionMeta;
            // Insert-child values are checked against the child table's validated fields, not the
            // parent's.
            this.AddTemplateFieldValues(act.FieldValues, id, actionPrefix + "FieldValues/{0}/ExpressionText", act.ChildTableRef, connection, ctx);
            break;
          }
        case QuickActionType.CopyObjectActions: {
            var act = (CloneObjectActionMetaData)quickActionMeta;
            this.AddTemplateFieldValues(act.FieldValues, id, actionPrefix + "FieldValues/{0}/ExpressionText", quickActionMeta.TableRef, connection, ctx);
            break;
          }
        case QuickActionType.Email: {
            var act = (SendEmailActionMetaData)quickActionMeta;
            if (!string.IsNullOrEmpty(act.Description)) {
              this.LocalizationStrings.AddUniqueString(act.Description, new DbLocationDef {
                DbLocation = DbLocation.QuickAction,
                PropertyName = "Description",
                FieldName = null,
                ObjectRef = id,
                TableName = "Frs_def_quick_actions"
              });
            }
          }
          break;
        case QuickActionType.RunReport: {
            var act = (RunReportActionMetaData)quickActionMeta;
            if (!string.IsNullOrEmpty(act.Description)) {
              this.LocalizationStrings.AddUniqueString(act.Description, new DbLocationDef {
                DbLocation = DbLocation.QuickAction,
                PropertyName = "Description",
                FieldName = null,
                ObjectRef = id,
                TableName = "Frs_def_quick_actions"
              });
            }
          }
          break;
        case QuickActionType.ExportToExcelFromGrid: {
            var exportQuickAction = (ExportToExcelGridActionMetaData)quickActionMeta;
            // Export actions contribute their grid column headers instead of field values.
            this.AddGridDefColumns(exportQuickAction.GridDef, id, actionPrefix + "GridDef/Columns/{0}/Header");
            break;
          }
        case QuickActionType.Composite: {
            var act = (CompositeActionMetaData)quickActionMeta;
            // Each non-null child records its own name, group and confirmation message, then
            // recurses by its parsed type. The prefix is built from this level's index alone. A
            // child whose ActionType does not parse keeps its name strings but contributes no
            // type-specific ones.
            for (var i = 0; i < act.actions.Count; i++) {
              var act1 = act.actions[i];
              if (act1 == null)
                continue;
              var groupName = act1.GroupName;
              var name = act1.Name;
              var execConfirmMsg = act1.ExecConfirmMsg;
              var nextActionPrefix = "actions/" + i + "/";
              this.CollectQuickActionProperties(id, name, groupName, execConfirmMsg, nextActionPrefix);
              QuickActionType actionTypeEnum;
              if (Enum.TryParse(act1.ActionType, out actionTypeEnum)) {
                this.CollectQuickActionMeta(id, actionTypeEnum, act1, nextActionPrefix, connection, ctx);
              }
            }
          }
          break;
      }
    }

    private void CollectTemplateFieldValues(TemplateItemActionMetaData tMetadata, IConnection connection, ISessionContext sessionContext) {
      this.AddTemplateFieldValues(tMetadata.FieldValues, tMetadata.Id, "FieldValues/{0}/ExpressionText", tMetadata.TableRef, connection, sessionContext);
    }

    /// <summary>
    /// Collects literal field values that a user could see. It keeps only string, text, list,
    /// boolean and number fields. It skips record-id and validation companion fields and fields the
    /// table validates. It also skips True/False, empty values and expressions. propFmt receives
    /// the field name; for example, field "Status" with value "Closed" gives PropertyName
    /// "FieldValues/Status/ExpressionText".
    /// </summary>
    private void AddTemplateFieldValues(List<FieldValue> fieldValues, string id, string propFmt, string tableRef, IConnection connection, ISessionContext ctx) {
      foreach (var field in fieldValues) {
        if (field.FieldType == null)
          continue;
        // The type names are compared with exact, case-sensitive Equals.
        if (!field.FieldType.Equals("string") && !field.FieldType.Equals("text") && !field.FieldType.Equals("list") && !field.FieldType.Equals("boolean") &&
            !field.FieldType.Equals("number"))
          continue;
        if (field.FieldName == null || field.FieldName.Contains("_Valid") || field.FieldName.Contains("_RecID") || field.FieldName.Equals("RecId"))
          continue;
        if (!string.IsNullOrEmpty(tableRef)) {
          // The table metadata is fetched again for each field that reaches this point.
          var tableMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, ctx, connection);
          if (tableMeta?.ValidatedFields != null) {
            // Fields listed as validated are skipped, so values from validation lists are not
            // collected here.
            if (tableMeta.ValidatedFields.ContainsKey(field.FieldName))
              continue;
          }
        }
        // ignore expressions
        if (!string.IsNullOrEmpty(field.ExpressionText) && !string.Equals(field.ExpressionText, "True", StringComparison.OrdinalIgnoreCase) && !string.Equals(field.ExpressionText, "False", StringComparison.OrdinalIgnoreCase)) {
          // "$(" is matched case-sensitively; prompt expressions such as "$(Prompt ...)" are kept,
          // matched in any case, while other "$(" expressions such as "$(Now())" are dropped.
          if (field.ExpressionText.StartsWith("$(") && !field.ExpressionText.StartsWith("$(Prompt", StringComparison.OrdinalIgnoreCase))
            continue;
          var propName = string.Format(propFmt, field.FieldName);
          this.LocalizationStrings.AddUniqueString(field.ExpressionText, new DbLocationDef {
            DbLocation = DbLocation.QuickAction,
            PropertyName = propName,
            FieldName = null,
            ObjectRef = id,
            TableName = "Frs_def_quick_actions"
          });
        }
      }
    }

    /// <summary>
    /// A null grid adds nothing. Each remaining column's header is stored under a path keyed by its
    /// FieldRef, so "Subject" gives "GridDef/Columns/Subject/Header" plus any action prefix.
    /// </summary>
    private void AddGridDefColumns(GridMetaData gridMeta, string id, string propFmt) {
      if (gridMeta == null)
        return;
      foreach (var col in gridMeta.Columns) {
        // ignore fields
          if (col.FieldRef == null || col.FieldRef.Contains("_Valid") || col.FieldRef.Contains("_RecID") || col.FieldRef.Equals("RecId") || string.IsNullOrEmpty(col.Header))
            continue;
        var propName = string.Format(propFmt, col.FieldRef);
        this.LocalizationStrings.AddUniqueString(col.Header, new DbLocationDef {
          DbLocation = DbLocation.QuickAction,
          PropertyName = propName,
          FieldName = null,
          ObjectRef = id,
          TableName = "Frs_def_quick_actions"
        });
      }
    }

    /// <summary>
    /// Builds an empty instance of the runtime class mapped to actionType through its parameterless
    /// constructor and streams the JSON into it. Unknown attributes are ignored instead of failing.
    /// The "as" cast yields null if the result is not a QuickActionMetaData.
    /// </summary>
    public QuickActionMetaData DeserializeActionType(string jsonDef, string actionType) {
      var sink = JsonObject.JsonSink(QuickActionMetaData.GetRuntimeTypeByActionType(actionType).GetConstructor(Type.EmptyTypes).Invoke(null));
      sink.UnrecognizedAttributeEvent += (sender, args) => args.Ignore = true;
      TextReaderJsonSource.WriteTo(new StringReader(jsonDef), sink);
      return sink.Result as QuickActionMetaData;
    }


    /// <summary>
    /// Each of the three texts is added only when non-empty. actionPrefix defaults to empty for
    /// top-level actions, and composite children pass "actions/&lt;i&gt;/".
    /// </summary>
    private void CollectQuickActionProperties(string id, string name, string groupName, string eConfirmMsg, string actionPrefix = "") {
      if (!string.IsNullOrEmpty(name)) {
        this.LocalizationStrings.AddUniqueString(name, new DbLocationDef {
          DbLocation = DbLocation.QuickAction,
          PropertyName = actionPrefix + "Name",
          FieldName = null,
          ObjectRef = id,
          TableName = "Frs_def_quick_actions"
        });
      }

      if (!string.IsNullOrEmpty(groupName)) {
        this.LocalizationStrings.AddUniqueString(groupName, new DbLocationDef {
          DbLocation = DbLocation.QuickAction,
          PropertyName = actionPrefix + "GroupName",
          FieldName = null,
          ObjectRef = id,
          TableName = "Frs_def_quick_actions"
        });
      }

      if (!string.IsNullOrEmpty(eConfirmMsg)) {
        this.LocalizationStrings.AddUniqueString(eConfirmMsg, new DbLocationDef {
          DbLocation = DbLocation.QuickAction,
          PropertyName = actionPrefix + "ExecConfirmMsg",
          FieldName = null,
          ObjectRef = id,
          TableName = "Frs_def_quick_actions"
        });
      }
    }

    /// <summary>
    /// Enumerates every read-only metadata object of type T and adds each of its localizable values
    /// that is not empty. ObjectRef is the object's resolved name unless the property supplies an
    /// override. The location parameter tags every entry and names the source in the logged total.
    /// </summary>
    private void CollectAllMetaDataEntities<T>(ISessionContext ctx, IConnection connection, DbLocation location)
      where T : class, IReadOnlyMetaData {
      int total = 0;
      string objectType = null, objectName = null;
      foreach (T meta in Meta.Readonly.GetAll<T>(ctx, (IConnection)null)) {
        // Resolves the name for this object; the type output is not used below.
        MetaDataTranslationTable.GetObjectTypeAndName(meta, out objectType, out objectName);
        foreach (LocalizedPropertyInfo propInfo in MetaDataLocalization.CollectLocalizableValues(meta).Where(item => !string.IsNullOrEmpty(item.Value))) {
          // The total counts strings offered to AddUniqueString, including any that the list
          // already holds.
          ++total;
          this.LocalizationStrings.AddUniqueString(propInfo.Value, new DbLocationDef {
            DbLocation = location,
            PropertyName = propInfo.PropertyPath,
            ObjectRef = string.IsNullOrEmpty(propInfo.ObjectNameOverride) ? objectName : propInfo.ObjectNameOverride,
            TableName = null
          });
        }
      }
      _logger.LogInfo(SubSystemID.DBLOCALIZATION, new LoggingContext(ctx.ApplicationID()), string.Format("Total string count from {0}: {1}", StringCollector.GetObjectType(location), total));
    }

    /// <summary>
    /// Adds each saved search's name and description under its row Id. Category names are keyed by
    /// the search's ObjectId, so a category is shared by all searches on the same object.
    /// </summary>
    private void CollectAllSavedSearches(ISessionContext ctx, IConnection connection) {
      var total = 0;

      var query = new Query {
        Connection = connection
      };

      query.AddTable("Frs_def_searches");
      query.AddFields("Id", "Name", "ObjectId", "Description", "CategoryName");
      // Holds "<ObjectId>_<CategoryName>" keys already added, so each category is recorded once
      // per object. For example, two searches on object Incident both in category "Open" add
      // "Open" only once, with PropertyName "CategoryName/Open".
      var categoryLoaded = new List<string>();

      foreach (var rec in query) {
        var recId = rec.tf["Id"].GetString();
        var name = rec.tf["Name"].FetchString();
        var objectId = rec.tf["ObjectId"].FetchString();
        var description = rec.tf["Description"].FetchString();
        var categoryName = rec.tf["CategoryName"].FetchString();

        if (!string.IsNullOrEmpty(name)) {
          total++;
          this.LocalizationStrings.AddUniqueString(name, new DbLocationDef {
            DbLocation = DbLocation.SearchDefinition,
            PropertyName = "Name",
            FieldName = null,
            ObjectRef = recId,
            TableName = "Frs_def_searches"
          });
        }

        // The check uses a list, so each lookup scans every key added so far.
        if (!string.IsNullOrEmpty(categoryName) && !categoryLoaded.Contains(string.Format("{0}_{1}", objectId, categoryName))) {
          total++;
          this.LocalizationStrings.AddUniqueString(categoryName, new DbLocationDef {
            DbLocation = DbLocation.SearchDefinition,
            PropertyName = string.Format("CategoryName/{0}", categoryName),
            FieldName = null,
            ObjectRef = objectId,
            TableName = "Frs_def_searches"
          });

          categoryLoaded.Add(string.Format("{0}_{1}", objectId, categoryName));
        }

        if (!string.IsNullOrEmpty(description)) {
          total++;
          this.LocalizationStrings.AddUniqueString(description, new DbLocationDef {
            DbLocation = DbLocation.SearchDefinition,
            PropertyName = "Description",
            FieldName = null,
            ObjectRef = recId,
            TableName = "Frs_def_searches"
          });
        }
      }
      _logger.LogInfo(SubSystemID.DBLOCALIZATION, new LoggingContext(ctx.ApplicationID()), string.Format("Total string count from Frs_def_searches: {0}", (object) total));
    }

    /// <summary>
    /// Adds each dashboard's name and description under its row Id; empty values are skipped and
    /// not counted.
    /// </summary>
    private void CollectAllDashboards(ISessionContext ctx, IConnection connection) {
      var total = 0;

      var query = new Query {
        Connection = connection
      };
      query.AddTable("Frs_def_dashboards");
      query.AddField("Id");
      query.AddField("Name");
      query.AddField("Description");
      foreach (var rec in query) {
        var recId = rec.tf["Id"].GetString();
        var name = rec.tf["Name"].GetString();
        var description = rec.tf["Description"].GetString();

        if (!string.IsNullOrEmpty(name)) {
          total++;
          this.LocalizationStrings.AddUniqueString(name, new DbLocationDef {
            DbLocation = DbLocation.Dashboard,
            PropertyName = "Name",
            FieldName = null,
            ObjectRef = recId,
            TableName = "Frs_def_dashboards"
          });
        }


        if (!string.IsNullOrEmpty(description)) {
          total++;
          this.LocalizationStrings.AddUniqueString(description, new DbLocationDef {
            DbLocation = DbLocation.Dashboard,
            PropertyName = "Description",
            FieldName = null,
            ObjectRef = recId,
            TableName = "Frs_def_dashboards"
          });
        }
      }

      _logger.LogInfo(SubSystemID.DBLOCALIZATION, new LoggingContext(ctx.ApplicationID()), string.Format("Total string count from Frs_def_dashboards: {0}", (object)total));
    }

    /// <summary>
    /// Adds each role's display name, keyed by RoleID rather than a generated Id.
    /// </summary>
    private void CollectRoleDisplayName(ISessionContext ctx, IConnection connection) {
      var total = 0;

      var query = new Query {
        Connection = connection
      };

      query.AddTable("Frs_def_role");
      query.AddFields("RoleID", "DisplayName");

      foreach (var rec in query) {
        var recId = rec.tf["RoleID"].GetString();
        var displayName = rec.tf["DisplayName"].GetString();

        if (!string.IsNullOrEmpty(displayName)) {
          total++;
          this.LocalizationStrings.AddUniqueString(displayName, new DbLocationDef {
            DbLocation = DbLocation.RoleDisplayName,
            PropertyName = "DisplayName",
            FieldName = null,
            ObjectRef = recId,
            TableName = "Frs_def_role"
          });
        }
      }
      _logger.LogInfo(SubSystemID.DBLOCALIZATION, new LoggingContext(ctx.ApplicationID()), string.Format("Total string count from Frs_def_role: {0}", (object)total));
    }

    /// <summary>
    /// Deserializes each matching definition from JSON, skipping rows that yield null. It then
    /// walks top-level search sources and one level of child sources. Top-level sources pass an
    /// empty parent name, while children pass their parent's SourceName. Button and filter texts
    /// are added only when the source has that configuration.
    /// </summary>
    private void CollectObjectMatchings(ISessionContext ctx, IConnection connection) {
      var total = 0;

      var query = new Query {
        Connection = connection
      };

      query.AddTable("Frs_def_object_matching");
      query.AddFields("Name", "Definition");

      foreach (var rec in query) {
        var objectName = rec.tf["Name"].GetString();
        var objectMatchingDef = JsonObject.JsonToObject<HEAT.ObjectMatching.Models.ObjectMatching>((string)rec.tf["Definition"]);
        if (objectMatchingDef == null)
          continue;
        foreach (var searchSource in objectMatchingDef.SearchSources) {
          if (searchSource.SourceConfig != null)
            total += this.CollectObjectMatchingButtonStrings(ctx, string.Empty, searchSource, objectName);
          if (searchSource.FilterConfig != null)
            total += this.CollectObjectMatchingFilterStrings(ctx, string.Empty, searchSource, objectName);
          // Sources without children stop here after their own strings are added.
          if (searchSource.ChildObjectsSources == null)
            continue;
          foreach (var childSearchSource in searchSource.ChildObjectsSources) {
            if (childSearchSource.SourceConfig != null)
              total += this.CollectObjectMatchingButtonStrings(ctx, searchSource.SourceName, childSearchSource, objectName);
            if (childSearchSource.FilterConfig != null)
              total += this.CollectObjectMatchingFilterStrings(ctx, searchSource.SourceName, childSearchSource, objectName);
          }
        }
      }
      _logger.LogInfo(SubSystemID.DBLOCALIZATION, new LoggingContext(ctx.ApplicationID()),
        string.Format("Total string count from Frs_def_object_matching: {0}", (object)total));
    }

    /// <summary>
    /// Adds every non-empty button label and returns how many it found. The path embeds parent
    /// source, source and label. For example, parent "Incident", child "Task" and label "Open" give
    /// "Button/Incident/Task/Open". A top-level source gives "Button//Task/Open" because its parent
    /// name is empty.
    /// </summary>
    private int CollectObjectMatchingButtonStrings(ISessionContext ctx, string parentSearchSourceName, SearchSource searchSource, string objectName) {
      var total = 0;
      foreach (var button in searchSource.SourceConfig.Buttons.Where(button => !string.IsNullOrEmpty(button.Label))) {
        total++;
        // InvariantCulture fixes the formatting of the path, independent of the server's culture.
        this.LocalizationStrings.AddUniqueString(button.Label, new DbLocationDef {
          DbLocation = DbLocation.ObjectMatching,
          PropertyName = string.Format(CultureInfo.InvariantCulture, "Button/{0}/{1}/{2}", parentSearchSourceName, searchSource.SourceName, button.Label),
          FieldName = null,
          ObjectRef = objectName,
          TableName = "Frs_def_object_matching"
        });
      }
      return total;
    }

    /// <summary>
    /// Same pattern as the button collector, but for filter names under a "Filter/" path, returning
    /// the count of non-empty names.
    /// </summary>
    private int CollectObjectMatchingFilterStrings(ISessionContext ctx, string parentSearchSourceName, SearchSource searchSource, string objectName) {
      var total = 0;
      foreach (var filter in searchSource.FilterConfig.Where(filter => !string.IsNullOrEmpty(filter.Name))) {
        total++;
        this.LocalizationStrings.AddUniqueString(filter.Name, new DbLocationDef {
          DbLocation = DbLocation.ObjectMatching,
          PropertyName = string.Format(CultureInfo.InvariantCulture, "Filter/{0}/{1}/{2}", parentSearchSourceName, searchSource.SourceName, filter.Name),
          FieldName = null,
          ObjectRef = objectName,
          TableName = "Frs_def_object_matching"
        });
      }
      return total;
    }
  }
}
