/*
 * Describes metadata objects and their storage tables. MetaDataId holds an object id with named
 * id-field values, and its indexer throws MetadataRepositoryException for an unknown field name.
 * MetaTypeInfo pairs a metadata type with its table, id fields and parent reference field, and
 * answers per-type questions from static lookups. These are whether changes go to the change log,
 * whether the table has a revision column, and whether a created-by value applies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ServiceManager.Data.DataTypes;
using ServiceManager.DataLayer.Contract;
using ServiceManager.Encryption;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using ServiceManager.Shared;

namespace DataLayer.Revisions.R1
{
  public class MetaDataId
  {
    public string Id { get; set; }

    /// <summary>
    /// The indexer reads this dictionary directly, so it must be assigned before any field is
    /// looked up.
    /// </summary>
    internal Dictionary<string, string> Fields { get; set; }

    public string this[string key]
    {
      get
      {
        if (Fields.TryGetValue(key, out string s))
        {
          return s;
        }

        throw new MetadataRepositoryException(S._E("Field '{0}' was not found in object Id '{1}'.", null, key, Id));
      }
    }
    
    public delegate bool Filter(MetaDataId id);
  }

  public class MetaTypeInfo
  {
    public readonly Type Type;
    
    public readonly string Table;

    public readonly string[] IdFields;

    public readonly string ParentReferenceField;

    /// <summary>
    /// Stays null until HasCreatedBy is first read, then holds the cached answer.
    /// </summary>
    private bool? _hasCreatedBy = null;

    private bool _hasRevision;

    /// <summary>
    /// ToLogChangeLog reports true for exactly the types listed here.
    /// </summary>
    private static readonly HashSet<Type> _changeLogMetadataTypeSet = new HashSet<Type>()
    {
      typeof(CounterMetaData),
      typeof(FormMetaData),
      typeof(GridMetaData),
      typeof(LayoutMetaData),
      typeof(QuickActionMetaData),
      typeof(RuleMetaData),
      typeof(RuleOverrideMetaData),
      typeof(TableMetaData),
      typeof(CounterMetaData),
      typeof(ValidationListDefinition),
      typeof(BrandingOptions),
      typeof(ViewPartMetaData),
      typeof(TreeMetaData),
      typeof(CalendarMetaData),
      typeof(GanttChartMetaData),
      typeof(ScriptActionMetaData),
      typeof(WebhookMetaData)
    };

    /// <summary>
    /// Lookups ignore case, and a table absent from this map counts as having no revision column.
    /// </summary>
    private static readonly Dictionary<string, bool> RevisionColumnMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
    {
      // these tables have no revision fields
      { "Bradalin_def_tables", false },
      { "Bradalin_def_relationships", false },
      { "Bradalin_def_businessrules", false },
      { "Bradalin_def_rules", false },
      { "Bradalin_def_quick_actions", false },
      { "Bradalin_def_dashboards", false },
      { "Bradalin_def_DashboardPart", false },
      { "Bradalin_def_DBDashboardPart", false },
      { "Bradalin_def_searches", false },
      { "Bradalin_def_workflow_definition", false },
      { "Bradalin_def_validation_lists", false },
      { "Bradalin_def_workflow_type", false },
      { "Bradalin_def_role", false },
      { "Bradalin_def_branding", false },
      { "Bradalin_def_treeMeta", false },
      { "Bradalin_def_stored_expressions", false },


      // these tables have a Revision field
      { "Bradalin_def_role_policy", true },
      { "Bradalin_def_counters", true },
      { "Bradalin_def_forms", true },
      { "Bradalin_def_grids", true },
      { "Bradalin_def_businessobjectlayouts", true },
      { "Bradalin_def_rulesoverride", true },
      { "Bradalin_def_role_desktops", true }
    };



    /// <summary>
    /// True only when Type implements ISearchMetaData; it is computed once and then cached.
    /// </summary>
    public bool HasCreatedBy => _hasCreatedBy ?? (_hasCreatedBy = typeof(ISearchMetaData).IsAssignableFrom(Type)).Value;

    /// <summary>
    /// For example, "bradalin_def_forms" matches case-insensitively and yields true, while an
    /// unlisted table yields false.
    /// </summary>
    public bool HasRevision => RevisionColumnMap.TryGetValue(Table, out _hasRevision) && _hasRevision;

    public MetaTypeInfo(Type type, string table, string[] idFields, string parentReferenceField)
    {
      Type = type;
      Table = table;
      IdFields = idFields;
      ParentReferenceField = parentReferenceField;
    }

    public bool ToLogChangeLog() => _changeLogMetadataTypeSet.Contains(Type);
  }
}
