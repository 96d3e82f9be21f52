/*
 * Applies a business object definition edited in the designer (cliTable) to the stored metadata
 * and the database schema. ApplyChanges handles an existing object and CreateBusinessObject a new
 * one. Both follow the same path: parse relationship conditions, validate, diff the client
 * definition against the stored one, then edit definitions obtained through GetForEdit. GetForEdit
 * caches every touched definition in _modifications, so edits to related tables, group members and
 * composite views pile up in one place. Inside a transaction the code then runs
 * DBMaintain.FullSyncMetaData, writes the cached definitions back with WriteIntoMetaData and
 * repairs full text indexes afterwards. Session additional data marks the business objects, rules
 * and grids saved in the same batch, and those are left for their own save to write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.BusinessRules;
using SaaS.ComponentConfigDefinition;
using SaaS.Shared;
using RevisionM = MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;
using SaaS.Shared.Collections.Extensions;
using SaaS.WebUI.RelationDesigner.src;
using SaaS.WebUI.Context;
using Log = ServiceManager.Logging.Central.Logger;
using ServiceManager.Logging;
using SyncResult = DataLayer.DbMaintenance.DBMaintain.SyncResult;
namespace SaaS.WebUI.AdminUI.Controllers
{
	public partial class CompositeTable
	{
		#region nested classes
				
		/// <summary>
		/// Holds the physical names GetCompositeObjectSchema finds for a composite object. ViewName
		/// is set when the object's own name resolves to a view, and TableName when it resolves to
		/// a table or when the derived composite base table exists. Either name stays null when
		/// nothing is found.
		/// </summary>
		private class CompositeSchemaObjects
		{
			public string TableName;
			public string ViewName;
		}

		#endregion

		#region private members
		
		private string _baseTableRef;
		/// <summary>
		/// Table ref of the business object being edited or created. GetForEdit, UpdateRules,
		/// WriteIntoMetaData and the final metadata read-back all key on it, and it also tells
		/// self-references apart from relationships pointing at other tables.
		/// </summary>
		private string _targetTableRef;
		private DateTime? _lastModifiedDateTime; // null - there is no modification in designer; nonnull - the date to compare against
		/// <summary>
		/// Backs GroupLastModifiedDate. CreateBusinessObject compares that date with the caller's
		/// baseModified to detect that the group base was changed outside the session.
		/// </summary>
		private DateTime? _baseTableMetaLastModifiedDateTime;

		/// <summary>
		/// list of existing modified tables, key - table ref
		/// </summary>
		private readonly SaasDictionary<string, TableMetaData> _modifications = new SaasDictionary<string, TableMetaData>();

		/// <summary>
		/// List of existing tables with key - the same as key at _modifications
		/// </summary>
		private readonly SaasDictionary<string, TableMetaData> _tables = new SaasDictionary<string, TableMetaData>();
		/// <summary>
		/// key - field ref, value: 
		///		first - field ,
		///		second - 
		///			if field exists in _modifications then table meta from _modifications,
		///			otherwise table meta from _target which contains the field
		/// </summary>
		private readonly SaasDictionary<string, Pair<IFieldMetaData, ITableMetaData>> _fields
			= new SaasDictionary<string, Pair<IFieldMetaData, ITableMetaData>>();
		/// <summary>
		/// Contains all indexes for all fields from _tables
		/// </summary>
		private readonly SaasDictionary<string, Pair<RevisionM.ReadOnly.IIndexMetaData, RevisionM.ReadOnly.ITableMetaData>> _indexes
			= new SaasDictionary<string, Pair<RevisionM.ReadOnly.IIndexMetaData, ITableMetaData>>();
		/// <summary>
		/// Session context for every metadata read and write. Several steps cast it to
		/// ISessionContextEx to set the ToPublish flag, so ApplyChanges and CreateBusinessObject
		/// need that richer context. The static Find*InAdditionalData helpers instead return empty
		/// results for a plain context.
		/// </summary>
		private readonly ISessionContext _context;
		/// <summary>
		/// One connection serves metadata reads, DDL, the transaction started in ApplyChanges and
		/// CreateBusinessObject, and the full text index repairs that run after commit.
		/// </summary>
		private readonly IConnection _connection;
		/// <summary>
		/// Group base definition when the edited table belongs to a group. It is compared against
		/// the client definition through InheritedProperties, and it supplies the fields a subtype
		/// must keep. FindDifference tolerates it being null.
		/// </summary>
		private ITableMetaData _baseTableMeta;
		/// <summary>
		/// Stored definition of the target before the edit. IsGroupBase and IsGroupSubtype
		/// dereference it, so both entry points read them only after InitializeTargetMetadata.
		/// CheckSystemRights treats a null value as creation of a new object.
		/// </summary>
		private TableMetaData _targetTableMeta;
		/// <summary>
		/// When true, ApplyRelationshipsDifference mirrors relationships onto the other table
		/// without calling ValidateEditedRelationship first.
		/// </summary>
		private readonly bool _ignoreValidation;
		/// <summary>
		/// Reset to false by every GetForEdit call and set to true only when the definition came
		/// from the session's BusinessObjects data instead of the metadata store. It therefore
		/// describes only the most recent GetForEdit call, which is why CreateBusinessObject reads
		/// it right after fetching the base table.
		/// </summary>
		private bool _isNewMetadataFromMetadataPatchContext;
		/// <summary>
		/// Key placed in Exception.Data when a schema sync fails. The catch blocks check for it so
		/// they do not add a second, generic error on top of the sync errors already copied into
		/// the result.
		/// </summary>
		private const string SyncResultAlreadyHasTheErrorMessages = "SyncResultAlreadyHasTheErrorMessages";
		private static bool? enforceUniquenessForRelationshipFields;
		/// <summary>
		/// Captured once in the constructor. Its Source is compared with ChangeLogger.AdminUi
		/// throughout to choose between strict interactive behaviour (errors, exceptions, extra
		/// checks) and the lenient path used by other sources, which mostly logs and carries on.
		/// </summary>
		private SourceInfo _sourceInfo;
		/// <summary>
		/// Lazily filled cache behind DefaultSystemFields.
		/// </summary>
		private Dictionary<string, IFieldMetaData> _defaultSystemFields;

		/// <summary>
		/// JSON fragments per system field that MakeDefaultRuleMetaData stitches into one rule
		/// document. DefaultValues and BeforeSaveValues entries are complete objects placed inside
		/// arrays, while ReadOnlyExpressions and RequiredExpressions are "Name:{...}" pairs placed
		/// inside object bodies. An empty string means the field adds nothing to that section. The
		/// FRS_Client and FRS_OrgUnit entries are built with S._S, where doubled braces become
		/// literal braces and {0} becomes the field name.
		/// </summary>
		private static readonly List<FieldMDInit> DefaultRules = new List<FieldMDInit>
		{
			new FieldMDInit
			{
				// RecId gets a NewGuid default and is always read-only and required. Its
				// BeforeSaveValues is empty, so it never appears in the before-save section.
				FieldName = "RecId",
				DefaultValues = "{ FieldName:\"RecId\" ,Expression:{ Tree:{ FunctionName:\"NewGuid\" ,Arguments:[] ,Kind:\"Function\" } ,FieldRefs:[] }}",
				ReadOnlyExpressions = "RecId:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				RequiredExpressions = "RecId:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				BeforeSaveValues = ""
			},
			new FieldMDInit
			{
				FieldName = "LastModDateTime",
				DefaultValues = "{ FieldName:\"LastModDateTime\" ,Expression:{ Tree:{ FunctionName:\"CurrentDateTime\" ,Arguments:[] ,Kind:\"Function\"},FieldRefs:[]}}",
				ReadOnlyExpressions = "LastModDateTime:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				RequiredExpressions = "LastModDateTime:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				BeforeSaveValues = "{ FieldName:\"LastModDateTime\" ,Expression:{ Tree:{ FunctionName:\"CurrentDateTime\" ,Arguments:[], Kind:\"Function\" },FieldRefs:[] }}"
			},
			new FieldMDInit
			{
				FieldName = "LastModBy",
				DefaultValues = "{ FieldName:\"LastModBy\" ,Expression:{ Tree:{ FunctionName:\"CurrentLoginId\" ,Arguments:[] ,Kind:\"Function\" }, FieldRefs:[] }}",
				ReadOnlyExpressions = "LastModBy:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				RequiredExpressions = "LastModBy:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				BeforeSaveValues = "{FieldName:\"LastModBy\" ,Expression:{ Tree:{ FunctionName:\"CurrentLoginId\" ,Arguments:[] ,Kind:\"Function\"}, FieldRefs:[] }}"
			},
			new FieldMDInit
			{
				FieldName = "CreatedDateTime",
				DefaultValues = "{ FieldName:\"CreatedDateTime\" ,Expression:{ Tree:{ FunctionName:\"CurrentDateTime\" ,Arguments:[] ,Kind:\"Function\" } ,FieldRefs:[] }}",
				ReadOnlyExpressions = "CreatedDateTime:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				RequiredExpressions = "CreatedDateTime:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				BeforeSaveValues = ""
			},
			new FieldMDInit
			{
				FieldName = "CreatedBy",
				DefaultValues = "{ FieldName:\"CreatedBy\", Expression:{ Tree:{FunctionName:\"CurrentLoginId\" ,Arguments:[] ,Kind:\"Function\" }, FieldRefs:[] }}",
				ReadOnlyExpressions = "CreatedBy:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				RequiredExpressions = "CreatedBy:{Tree:{Value:true,Kind:\"Literal\"},FieldRefs:[]}",
				BeforeSaveValues = ""
			},
			new FieldMDInit
			{
				FieldName = "FRS_Client",
				DefaultValues = S._S("{{ FieldName:\"{0}\", Expression:{{Tree: {{Kind: \"Function\", FunctionName: \"CurrentUserField\", Arguments: [{{Value: \"OwnerClient\",Kind: \"Literal\"}}]}}, FieldRefs:[] }}}}", "FRS_Client"),
				ReadOnlyExpressions = "",
				RequiredExpressions = "",
				BeforeSaveValues = ""
			},
			new FieldMDInit
			{
				FieldName = "FRS_OrgUnit",
				DefaultValues = S._S("{{ FieldName:\"{0}\", Expression:{{Tree: {{Kind: \"Function\", FunctionName: \"CurrentUserField\", Arguments: [{{Value: \"OwnerOrgUnit\", Kind: \"Literal\"}}]}}, FieldRefs:[] }}}}", "FRS_OrgUnit"),
				ReadOnlyExpressions = "",
				RequiredExpressions = "",
				BeforeSaveValues = ""
			}
		};

		/// <summary>
		/// Group-level properties a subtype must share with its base. Each entry names a member of
		/// the metadata type, which FindDifference and ApplyDifference look up by reflection and
		/// which must match exactly one member. The second argument is the name reported in errors.
		/// A true third argument compares the two values with Equals, and false compares them
		/// member by member with CompareByValue, as is done for ExternalTable.
		/// </summary>
		private static readonly List<ValueDesc> InheritedProperties = new List<ValueDesc>
		{
			new ValueDesc("TypeSelectorFieldRef", "Type Selector", true),
			new ValueDesc("PrimaryKeyFieldRef", "Unique Identifier", true),
			new ValueDesc("ClusteredPrimaryKey", "Unique Identifier", true),
			new ValueDesc("StateFieldRef", "State", true),
			new ValueDesc("DisplayFieldRef", "Display", true),
			new ValueDesc("ReadOnly", "External table flag", true),
			new ValueDesc("ExternalTable", "External table attributes", false)
		};

		/// <summary>
		/// Static so the static ValidateEditedRelationship can log relationship problems for
		/// sources other than the admin UI.
		/// </summary>
		private static LogAccess _logAccess = new LogAccess();

		/// <summary>
		/// Rebuilt whenever the cache is null or empty. The set depends on the context because
		/// RecId's length comes from a GUID generated for the session's application id.
		/// CheckSystemRights uses it as the reference set when a non-group object is created.
		/// </summary>
		public Dictionary<string, IFieldMetaData> DefaultSystemFields
		{
			get
			{
				// An empty dictionary is treated like a missing one, so an accidentally empty
				// cache is rebuilt rather than returned.
				if (_defaultSystemFields == null || !_defaultSystemFields.Any())
				{
					_defaultSystemFields = GetDefaultSystemFields(_context);
				}
				return _defaultSystemFields;
			}
		}

		private bool IsGroupBase
		{
			get { return _targetTableMeta.ObjectType == ObjectType.GroupBase; }
		}

		private bool IsGroupSubtype
		{
			get { return _targetTableMeta.ObjectType == ObjectType.GroupSubtype; }
		}

		#endregion

		#region public constants

		public const string TEXT_TO_HTML_WARNING = "You are changing a text field with existing text data that may contain HTML and script. If you change the type to HTML, that text will remain and unwanted HTML and scripts may be executed. Please make sure your content is safe or sanitize the data after changing the field type.";

		public const int LoginIdFieldLength = 100;

		#endregion

		#region ctor

		public CompositeTable(ISessionContext ctx, IConnection conn, bool ignoreValidation = false)
		{
			_context = ctx;
			_connection = conn;
			_ignoreValidation = ignoreValidation;
			_sourceInfo = ChangeLogger.GetSourceInfoFromSessionContext(_context);
		}
		
		#endregion

		/// <summary>
		/// Falls back to DateTime.MinValue tagged as UTC when no designer modification has been
		/// recorded, so comparisons with UTC timestamps do not mix DateTime kinds.
		/// </summary>
		public DateTime LastModifiedDate
		{
			get
			{
				if (_lastModifiedDateTime.HasValue)
				{
					return _lastModifiedDateTime.Value;
				}
				return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
			}
		}

		/// <summary>
		/// Same fallback as LastModifiedDate, for the group base table's modification time.
		/// </summary>
		public DateTime GroupLastModifiedDate
		{
			get
			{
				if (_baseTableMetaLastModifiedDateTime.HasValue)
				{
					return _baseTableMetaLastModifiedDateTime.Value;
				}
				return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
			}
		}
		
		/// <summary>
		/// Builds a one-column query on the target's physical table filtered to non-null values and
		/// returns whether any row exists. For an empty table or an all-null column it returns
		/// false, which lets ApplyChanges skip re-encryption or allow an encryption key change.
		/// </summary>
		public bool HasNonNullRecordData(string fieldName)
		{
			var query = new Query { Connection = _connection };
			query.AddTable(new Query.Table(_targetTableMeta.TableName));
			query.AddField(fieldName);
			query.AddWhere(r => r.tf[fieldName] != null);
			return query.Any();
		}

		/// <summary>
		/// Three-way diff of relationships, appended to the caller's lists without clearing them.
		/// Keys only in the stored definition go to rmRels, keys in both whose definitions differ
		/// go to upRels, and keys only in the client go to newRels. The table's own audit
		/// relationship is left out of all three. Example: stored {A, B}, client {B changed, C}
		/// gives rm [A], up [B], new [C]. With a null stored definition, every non-audit client
		/// relationship counts as new.
		/// </summary>
		public static void FindRelationshipsDifference(
			ITableMetaData cliTable,
			ITableMetaData targetTableMeta,
			ITableMetaData baseTableMeta,
			List<string> upRels,
			List<string> rmRels,
			List<string> newRels,
			bool isReleaseToolContext = true)
		{
			//find update & remove
			if (targetTableMeta != null)
			{
				foreach (var rel in targetTableMeta.Relationships)
				{
					if (!cliTable.Relationships.ContainsKey(rel.Key))
					{
						if (!IsAuditRelationship(rel.Key, rel.Value, cliTable))
						{
							rmRels.Add(rel.Key);
						}
					}
					else
					{
						// BusinessObjectCtrl.IsEqual decides whether a relationship present on
						// both sides has really changed. Anything it reports as unequal is
						// mirrored again onto the other table.
						if (!BusinessObjectCtrl.IsEqual(rel.Value, cliTable.Relationships[rel.Key]) &&
							!IsAuditRelationship(rel.Key, rel.Value, cliTable))
						{
							upRels.Add(rel.Key);
						}
					}
				}
			}

			//find new
			foreach (var rel in cliTable.Relationships.Where(rel => targetTableMeta == null ||
				!targetTableMeta.Relationships.ContainsKey(rel.Key)))
			{
				if (!IsAuditRelationship(rel.Key, rel.Value, cliTable))
				{
					newRels.Add(rel.Key);
				}
			}
		}


		/// <summary>
		/// Checks one foreign-key relationship of table against otherTable. Other implementations
		/// pass unchecked. The foreign key must name both key fields, which must sit on opposite
		/// sides, and any category field must sit with the foreign key. As a side effect the
		/// relationship's Direction is set from where the primary key lives. A primary key that is
		/// not unique fails only for the admin UI. Other sources log it and the method still
		/// returns true.
		/// </summary>
		public static bool ValidateEditedRelationship(TableMetaData table, TableMetaData otherTable, string relKey, SyncResult result, ISessionContext sessionContext)
		{
			var rel = table.Relationships[relKey];
			if (rel.Implementation == RelationshipImplementation.ForeignKey)
			{
				var fk = rel.ForeignKey;
				if (fk == null || fk.FKField == null || fk.PKField == null)
				{
					result.AddError(S._S("No foreign key fields specified for foreign key relationship {0} in table {1}",
						rel.DesignerName, table.DisplayName));
					return false;
				}

				// ChooseRecord hands the lambda a flag telling whether the field ref points into
				// this table, and the lambda returns that flag. pkInThisTable and fkInThisTable
				// are therefore plain side indicators.
				var pkInThisTable = FieldRefOrigin.ChooseRecord<bool, bool>(fk.PKField, true, false, (f, inThisRecord) => inThisRecord);
				var fkInThisTable = FieldRefOrigin.ChooseRecord<bool, bool>(fk.FKField, true, false, (f, inThisRecord) => inThisRecord);
				// Equal flags mean both keys are on the same side. For example, a local "RecId"
				// primary key with a local foreign key field is rejected.
				if (pkInThisTable == fkInThisTable)
				{
					result.AddError(S._S("Relationship {0} definition error: Primary key field should not be in the same table {1} as the foreign key field.",
						rel.DesignerName, table.DisplayName));
					return false;
				}

				// Only checked when a category field is given. Its side flag must equal the
				// foreign key's side flag.
				if (!String.IsNullOrEmpty(fk.FKCategoryField) && FieldRefOrigin.ChooseRecord<bool, bool>(fk.FKCategoryField, true, false, (f, inThisRecord) => inThisRecord) != fkInThisTable)
				{
					result.AddError(S._S("Relationship {0} definition error: Category field should be in the same table {1} as the foreign key field.",
						rel.DesignerName, table.DisplayName));
					return false;
				}

				string fieldName;
				// A primary key on this side means one record here relates to many on the other
				// side (OneToMany). Otherwise the relationship is ManyToOne and uniqueness is
				// checked on otherTable.
				if (pkInThisTable) // field.Value is on "this" side
				{
					rel.Direction = RelationshipDirection.OneToMany;
					// IsUniqueField strips an "(other)" prefix and accepts the table's primary key
					// or any field flagged Unique. fieldName receives the stripped name for the
					// message.
					if (!IsUniqueField(fk.PKField, table, out fieldName))
					{
						// Interactive saves stop with an error. Upgrades and tools log a
						// MetadataUpgradeException and continue, so existing definitions that
						// break this rule do not block their processing.
						if (ChangeLogger.GetSourceInfoFromSessionContext(sessionContext).Source == ChangeLogger.AdminUi)
						{
							result.AddError(S._S("Relationship {0} ({1}) definition error. Primary key field {2}.{3} must be defined as unique field in table {4}.",
								rel.DesignerName, relKey, table.DesignerName, fieldName, table.DisplayName));
							return false;
						}
						else
						{
							_logAccess.LogError(SubSystemID.LogSubsystemREM, LoggingContext.FromSessionContext(sessionContext),
								new MetadataUpgradeException(S._E("Relationship {0} ({1}) definition error. Primary key field {2}.{3} must be defined as unique field in table {4}.",
								rel.DesignerName, relKey, table.DesignerName, fieldName, table.DisplayName)));
						}
					}
				}
				else
				{
					rel.Direction = RelationshipDirection.ManyToOne;
					if (!IsUniqueField(fk.PKField, otherTable, out fieldName))
					{
						if (ChangeLogger.GetSourceInfoFromSessionContext(sessionContext).Source == ChangeLogger.AdminUi)
						{
							result.AddError(S._S("Relationship {0} ({1}) definition error. Foreign key field {2}.{3} must be defined as unique field in table {4}.",
								rel.DesignerName, relKey, otherTable.DesignerName, fieldName, otherTable.DisplayName));
							return false;
						}
						else
						{
							_logAccess.LogError(SubSystemID.LogSubsystemREM, LoggingContext.FromSessionContext(sessionContext),
								new MetadataUpgradeException(S._E("Relationship {0} ({1}) definition error. Foreign key field {2}.{3} must be defined as unique field in table {4}.",
								rel.DesignerName, relKey, otherTable.DesignerName, fieldName, otherTable.DisplayName)));
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Runs a full schema sync that treats table as the only updated definition and sets
		/// ForceLocalizedSync. UpdateMetadata and UpdateAuditMetadata are false, so only the
		/// database side is reconciled. Errors are set to throw only when the source is the admin
		/// UI, and the grid set comes from the session's "Grids" data.
		/// </summary>
		public SyncResult SyncLocalizedFields(TableMetaData table)
		{
			return DataLayer.DbMaintenance.DBMaintain.FullSyncMetaData(new DataLayer.DbMaintenance.DBMaintain.SyncMetaDataParam(DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.Full)
			{
				SessionContext = _context
				,
				Connection = _connection
				,
				NewBusinessObjectDefinitions = new List<TableMetaData>()
				,
				UpdatedBusinessObjectDefinitions = new List<TableMetaData>() { table }
				,
				DeletedBusinessObjectDefinitions = new List<TableMetaData>()
				,
				NewTableRefSet = new HashSet<string>()
				,
				UpdatingTableRefSet = new HashSet<string>()
				,
				GridSet = FindItemSetInAdditionalData(_context, "Grids")
				,
				ThrowExceptionOnAnyError = _sourceInfo.Source == ChangeLogger.AdminUi
				,
				ThrowExceptionOnAnyWarning = false // e.g., adding fields to subtypes where storage type does not match. we do not want to throw exception because it will crash in upgrade anyway.
				,
				UpdateMetadata = false
				,
				UpdateAuditMetadata = false
				,
				ForceLocalizedSync = true
			});
		}


		/// <summary>
		/// Applies all changes from cliTable to the target BO (created in constructor).
		/// This routine may achieve the same goal as routine CreateBusinessObject called before
		/// </summary>
		/// <param name="cliTable"></param>
		/// <param name="newConds"></param>
		/// <param name="newRel2Conds"></param>
		/// <param name="newFields"></param>
		/// <param name="lastModified"></param>
		/// <param name="baseModified"></param>
		/// <param name="result"></param>
		/// <param name="syncIndexMethod"></param>
		/// <param name="remainingBoSet"></param>
		/// <returns></returns>
		public TableMetaData ApplyChanges(TableMetaData cliTable,
				   Dictionary<string, string> newConds,
				   Dictionary<string, string> newRel2Conds,
				   List<FieldMetaData> newFields,
				   DateTime lastModified,
				   DateTime baseModified,
				   SyncResult result,
				   HashSet<string> remainingBoSet,
				   DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod syncIndexMethod = DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.Full)
		{
			// Captures whether performance logging is on and the start time. The matching
			// LogPerformance call sits after the try block, so only runs that get through the try
			// block without an early return or an exception are timed.
			var traceLoggingIsEnabled = Log.Instance.IsPerformanceLogEnabled(_context.ApplicationID(), out var startDateTime);
			// Stays null until StartTransaction. The catch block rolls back and nulls it, so the
			// commit in the finally block runs only when no exception occurred after the
			// transaction began.
			DataLayer.ITransaction trans = null;
			SyncResult schemaSyncResult = null;
			// Names of composite views dropped while a composite base table is processed. The
			// finally block recreates any of them that no longer exist, using the definitions
			// stored under the same names in compositeObjects.
			var compositeViewNames = new List<string>();
			var compositeObjects = new Dictionary<string, ITableMetaData>();
			// Initialized to empty sets before the try block so the finally block can read them
			// even when an exception is thrown before they are loaded from session data.
			var newTableRefSet = new HashSet<string>();
			var updateTableRefSet = new HashSet<string>();
			try
			{
				// Starts optimistic. Later checks may set Ok to false while collecting several
				// errors, and the method stops at the result.Ok checks before any schema work.
				result.Ok = true;

				// Condition texts are parsed into cliTable's relationships before any comparison,
				// so the later equality checks see parsed expressions. A parse error stops the
				// save with the error in result.
				if (!ApplyRelationshipConditions(cliTable, newConds, result))
				{
					return null;
				}

				if (!ApplyRel2Conditions(cliTable, newRel2Conds, result))
				{
					return null;
				}

				// BusinessObjects holds the tables inserted in the same batch and
				// UpdateBusinessObjects the tables updated in it. Both sets are used later to
				// leave those tables to their own save and to decide whether audit metadata is
				// synced.
				newTableRefSet = FindInsertingTableRefInAdditionalData(_context);
				updateTableRefSet = FindItemSetInAdditionalData(_context, "UpdateBusinessObjects");
				var gridSet = FindItemSetInAdditionalData(_context, "Grids");
				var ruleSet = FindItemSetInAdditionalData(_context, "Rules");

				// Stored read-only definition before this save. It feeds the contract diff, the
				// full text diff, the composite schema update and the contract mapping update, and
				// it is dereferenced unconditionally, so the target must already exist.
				var currentTableMeta = DataLayer.Meta.Readonly.Get<global::MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(cliTable.TableRef, _context, _connection);
				// Fields derived from added contracts are collected into newFields without being
				// added to cliTable (the false argument). They are later treated like any other
				// new field.
				if (cliTable.CompositeContracts != null || currentTableMeta.CompositeContracts != null)
				{
					newFields.AddRange(SyncDerivedFieldsToContractChanges(cliTable, currentTableMeta, false));
				}

				// Must run before IsGroupBase, IsGroupSubtype and every other read of
				// _targetTableMeta or _baseTableMeta below.
				InitializeTargetMetadata(cliTable);
				// MetadataUtils.FindTypeSelectorField checks whether the client definition still
				// has the group's type selector field. The save is refused when that field is
				// missing.
				if (IsGroupBase && !String.IsNullOrEmpty(_targetTableMeta.TypeSelectorFieldRef) &&
					!MetadataUtils.FindTypeSelectorField(cliTable, _targetTableMeta))
				{
					result.AddError(S._S("Type Selector field {0} can not be deleted from group base object and subtypes.", _targetTableMeta.TypeSelectorFieldRef));
					return null;
				}

				// Throws for non-administrators who removed FRS-owned fields. The catch block
				// turns that into a "Failed to change" error and a null return.
				CheckFrsOwnedFields(cliTable, _context, _connection);

				// validate new fields added from sync contract changes
				try
				{
					// Contract-derived fields are added only for the duration of validation so the
					// whole resulting field set is validated. The finally block removes them again
					// even if Validate throws, so the field diff below compares only fields the
					// client actually edited.
					newFields.ForEach(f => cliTable.Fields.Add(f.FieldName, f));
					BusinessObjectValidator.Validate(cliTable, _context, _connection);
				}
				finally
				{
					newFields.ForEach(f => cliTable.Fields.Remove(f.FieldName)); // no need to keep these new fields during old state fetch and compare
				}

				// Only interactive saves enforce inherited group properties and system rights.
				// Upgrades and tools may change them.
				if (_sourceInfo.Source == ChangeLogger.AdminUi)
				{
					if (IsGroupSubtype)
					{
						//Base type property restriction
						var errProp = FindDifference(_baseTableMeta, cliTable, InheritedProperties);
						if (errProp != null)
						{
							result.AddError(S._S("{0} property must be same for group base object and subtypes.", errProp));
							return null;
						}
					}

					CheckSystemRights(cliTable);
				}

				//Finding difference in relationships
				var updateRelationships = new List<string>();
				var removeRelationships = new List<string>();
				var newRelationships = new List<string>();
				var updateFields = new List<string>();
				var removeFields = new List<string>();

				// The stored definition is the old side of the diff. Its result drives both the
				// validation below and ApplyRelationshipsDifference later.
				FindRelationshipsDifference(cliTable, _targetTableMeta, _baseTableMeta, updateRelationships, removeRelationships, newRelationships, _sourceInfo.Source == ChangeLogger.AdminUi);

				//Validate new and updated relationships when editing from the admin UI
				if (_sourceInfo.Source == ChangeLogger.AdminUi)
				{
					// Only new and changed relationships are validated for cardinality and field
					// types, so untouched existing relationships cannot block an interactive save.
					var relsToCheck = cliTable.Relationships
										 .Where(r => updateRelationships.Contains(r.Key) || newRelationships.Contains(r.Key)).ToArray();
					ValidateRelationships1CardinalityAndImplementation(relsToCheck.Select(r => r.Value));
					ValidateRelationshipFields(cliTable, relsToCheck);
				}
				// Runs for every source, unlike the two validations above.
				ValidateRelationships1CardinalityAndUniqueFields(cliTable);

				//diff in fields
				foreach (var f in _targetTableMeta.Fields)
				{
					// For each stored field: a field missing from the client is removed, unless it
					// belongs to the group base of a subtype, which is an error. A field still
					// present may trigger re-encryption, a key-change refusal or currency
					// companion columns, and it is marked updated when its definition changed.
					if (!MetadataUtils.TableContainsField(cliTable, f.Value))
					{
						// The error is collected and the loop continues, so one save reports every
						// base field the subtype tried to drop.
						if (IsGroupSubtype && _baseTableMeta.Fields.ContainsKey(f.Value.FieldName))
						{
							result.AddError(S._S("Field {0} cannot be removed because it belongs to the group object {1}.", f.Value.FieldName, _baseTableMeta.DisplayName));
							result.Ok = false;
						}
						else
							removeFields.Add(f.Key);
					}
					else
					{
						var originalField = (FieldMetaData)null;
						var memberField = f.Value;

						// Runs only for secured fields whose encryption settings changed and that
						// already hold data. The stored values are re-encrypted from the old
						// settings to the new ones.
						if (memberField.DataType == DBDataType.SecuredData && !BusinessObjectCtrl.IsEqual(cliTable.FieldsEncryption[f.Key], _targetTableMeta.FieldsEncryption[f.Key]) && HasNonNullRecordData(f.Key))
						{
							// re-encrypt the table's stored values by changing the key
							SecuredField.ReEncrypt(_connection, _targetTableMeta.TableName, f.Key, _targetTableMeta.FieldsEncryption[f.Key], cliTable.FieldsEncryption[f.Key]);
						}
						else if (memberField.DataType == DBDataType.PublicKeyEncryptedValue && (cliTable.FieldsPublicEncryption[f.Key].EncryptionPublicKeyRule != _targetTableMeta.FieldsPublicEncryption[f.Key].EncryptionPublicKeyRule) && HasNonNullRecordData(f.Key))
						{
							result.AddError(S._S("Encryption key for field {0} in table {1} cannot be changed until the table stores encrypted values.", f.Key, _targetTableMeta.DisplayName));
							return null;
						}
						else
						{
							//Adding corresponding currency code and currency code identifier columns while updating table
							if (DBDataTypeConversion.IsNumberType(memberField.DataType)
							   && (memberField.DataType != DBDataType.Currency)
							   && cliTable.Fields.TryGetValue(memberField.FieldName, out originalField)
							   && (originalField.DataType == DBDataType.Currency)
							   )
							{
								string currencyCodeFieldName = CurrencyController.GetCurrencyCodeFieldName(originalField);

								// Skips a companion column already in newFields, so the same name
								// is never added twice.
								if (newFields.Find(f1 => f1.FieldName == currencyCodeFieldName) == null)
								{
									newFields.Add(new FieldMetaData
									{
										FieldName = currencyCodeFieldName,
										DataType = DBDataType.FixedString,
										Length = ODB.NewGuid(_context.ApplicationID()).Length,
										Description = $"Currency code for '{originalField.FieldName}'",
										DesignerName = currencyCodeFieldName
										,
										Stored = true
										,
										System = true
										,
									});
								}
								string currencyCodeValidFieldName = CurrencyController.GetCurrencyCodeValidFieldName(originalField);

								if (newFields.Find(f1 => f1.FieldName == currencyCodeValidFieldName) == null)
								{
									newFields.Add(new FieldMetaData
									{
										FieldName = currencyCodeValidFieldName,
										DataType = DBDataType.FixedString,
										Length = ODB.NewGuid(_context.ApplicationID()).Length,
										Description = $"Currency code identifier column for '{originalField.FieldName}'",
										DesignerName = currencyCodeValidFieldName,
										Stored = true
										,
										System = true
										,
									});
								}
							}
						}

						// Looks up in cliTable the field matching the stored memberField. Despite
						// its name, oldField holds the client's version.
						var oldField = MetadataUtils.FindTableField(cliTable, memberField);

						// For a subtype field that belongs to the group base: if only properties
						// other than annotations differ, the client copy is replaced by the stored
						// definition and the field is not marked updated, because the group
						// controls those properties. If annotations differ, the stored definition
						// is kept but takes the client's annotations. That makes cliTable and the
						// stored metadata share one field object.
						if (!BusinessObjectCtrl.IsEqual(memberField, oldField, true))
						{
							if (IsGroupSubtype && _baseTableMeta.Fields.ContainsKey(f.Key))
							{
								if (BusinessObjectCtrl.AnnotationsAreEqual(memberField, cliTable.Fields[f.Key]))
								{
									// annotations have not changed; then properties we control from the combined group definition shall not be changed
									cliTable.Fields[f.Key] = memberField;
									continue;
								}
								else
								{
									var savedAnnotations = cliTable.Fields[f.Key].Annotations;
									cliTable.Fields[f.Key] = memberField;
									cliTable.Fields[f.Key].Annotations = savedAnnotations;
								}
							}
							updateFields.Add(f.Key);
						}
					}
				}

				// Fields added to the group base in the same batch. A subtype may list them as new
				// even though the base definition already contains them.
				var baseNewFields = IsGroupSubtype ? FindNewFieldsFromAdditionalData(_context, _baseTableMeta.TableRef)
											   : new HashSet<string>();

				// A new field collides when cliTable already has that name, or when a subtype adds
				// a name the base already has that is not new on the base in this batch. Every
				// collision is reported before the method returns null.
				foreach (var fl in newFields.Where(fl => cliTable.Fields.ContainsKey(fl.FieldName) ||
					(IsGroupSubtype && !baseNewFields.Contains(fl.FieldName) && _baseTableMeta.Fields.ContainsKey(fl.FieldName))))
				{
					result.AddError(S._S("Field {0} already exists in table {1}.", fl.FieldName, cliTable.DisplayName));
					result.Ok = false;
				}

				if (!result.Ok)
				{
					return null;
				}

				// Audit table ref for the object: "Audit_" plus the TableRef up to and including
				// the first '#'. For example "Incident#" gives "Audit_Incident#". If that audit
				// table is saved in the same batch, its metadata is left to that save
				// (UpdateAuditMetadata false).
				var auditBaseTableName = "Audit_" + cliTable.TableRef.Substring(0, cliTable.TableRef.IndexOf("#") + 1);

				// The sync lists start empty and are filled below depending on the object type.
				// syncIndexMethod may still switch to Field after the sync when the object type
				// changes.
				var targetSync = new DataLayer.DbMaintenance.DBMaintain.SyncMetaDataParam(syncIndexMethod)
				{
					SessionContext = _context
						,
					Connection = _connection
						,
					NewBusinessObjectDefinitions = new List<TableMetaData>()
						,
					UpdatedBusinessObjectDefinitions = new List<TableMetaData>()
						,
					DeletedBusinessObjectDefinitions = new List<TableMetaData>()
						,
					NewTableRefSet = newTableRefSet
						,
					UpdatingTableRefSet = updateTableRefSet
						,
					GridSet = gridSet
						,
					ThrowExceptionOnAnyError = _sourceInfo.Source == ChangeLogger.AdminUi
						,
					ThrowExceptionOnAnyWarning = false // e.g., adding fields to subtypes where storage type does not match. we do not want to throw exception because it will crash in upgrade anyway.
						,
					UpdateMetadata = false
						,
					UpdateAuditMetadata = !updateTableRefSet.Contains(auditBaseTableName) && !newTableRefSet.Contains(auditBaseTableName)
						,
					ForceLocalizedSync = CheckIfAnyLocalizedFieldDataTypeChanged(cliTable, _context)
						,
				};

				// The editable definition from GetForEdit. It is registered in _modifications, so
				// WriteIntoMetaData persists whatever is done to it below.
				var targetTableMeta = GetForEdit(_targetTableRef);

				// Copies every public property and field that differs from the client definition
				// onto the editable target, so from here on targetTableMeta holds the client's
				// state, collection references included.
				ApplyPropertiesAndFields(targetTableMeta, cliTable);

				// Mirroring to related tables happens only when the relationship diff found
				// something, which avoids loading and rewriting unrelated tables.
				if (updateRelationships.Any() || removeRelationships.Any() || newRelationships.Any())
				{
					ApplyRelationshipsDifference(targetTableMeta, updateRelationships, removeRelationships, newRelationships, newTableRefSet, updateTableRefSet, result);
				}

				// Group base: member tables need changes when an inherited property changed or
				// fields were updated or removed.
				if (IsGroupBase)
				{
					// FindDifference is given a default of null, so a missing base or target
					// definition counts as no hierarchy change.
					var isTargetTableHierarchyChanged = FindDifference(_baseTableMeta, targetTableMeta, InheritedProperties, null) != null;
					//Update subtypes
					if (isTargetTableHierarchyChanged || updateFields.Count > 0 || removeFields.Count > 0)
					{
						//applying changes to member tables - apply difference between base table and target table to base table and all member tables
						foreach (var key in _tables.Keys)
						{
							// Tables updated separately in the same batch are skipped, except the
							// edited table itself. Each remaining group table loses the removed
							// fields and their calculated rules, and the other members take over
							// the new inherited property values.
							if (!updateTableRefSet.Contains(key) || cliTable.TableRef == key)
							{
								var tableMeta = GetForEdit(key);
								targetSync.UpdatedBusinessObjectDefinitions.Add(tableMeta);
								foreach (var removeField in removeFields)
								{
									tableMeta.CalculatedRules.Remove(removeField);
									tableMeta.Fields.Remove(removeField);
								}
								if ((_targetTableRef != key) && isTargetTableHierarchyChanged)
								{
									ApplyDifference(tableMeta, targetTableMeta, InheritedProperties);
								}
							}
						}
						// Field property and validation list changes on the base are then copied
						// to every other group table.
						SyncGroupSubtypeFieldAndValidationListProperties(targetTableMeta, currentTableMeta);
					}
				}
				else if (targetTableMeta.ObjectType == ObjectType.CompositeBaseTable)
				{
					// Composite base tables
					foreach (string viewTableRef in DataLayer.CompositeObjects.CompositeContractController.GetContractViews(_targetTableRef, _context))
					{
						var viewTableMetaWithFields = DataLayer.Meta.Readonly.Get<global::MetaDataDefinition.Revisions.R1.TableMetaData>(viewTableRef, _context, _connection);
						if (viewTableMetaWithFields != null)
						{
							compositeObjects[viewTableMetaWithFields.TableName] = viewTableMetaWithFields;
						}
					}
					targetSync.UpdatedBusinessObjectDefinitions.Add(targetTableMeta);
					removeFields.ForEach(f => targetTableMeta.CalculatedRules.Remove(f));
				}
				else
				{
					//non-group type table
					targetSync.UpdatedBusinessObjectDefinitions.Add(targetTableMeta);
					removeFields.ForEach(f => targetTableMeta.CalculatedRules.Remove(f));
				}

				// Existing full text indexes of modified tables are dropped before the schema
				// sync, except on tables new in this batch. The finally block recreates every
				// missing one from the final definitions.
				foreach (var tableMeta in _modifications.Values.Where(t => t.FullTextSearchIndex != null))
				{
					if (!newTableRefSet.Contains(tableMeta.TableRef) && DataLayer.SchemaQuery.FullTextIndexExists(_connection, tableMeta.TableName))
					{
						DataLayer.DDL.DropFullTextSearchIndex(_connection, tableMeta.TableName);
					}
				}

				if (targetTableMeta.CompositeContracts != null && targetTableMeta.CompositeContracts.Count > 0)
				{
					DataLayer.CompositeObjects.CompositeContractController.GetCompositeContractMappings(_context); // fetch from database the current contract mapping; no need to save
				}

				// ApplyRelationshipsDifference may have reported validation errors without
				// throwing. The method stops here before any transaction or DDL.
				if (!result.Ok)
				{
					return null;
				}

				// Everything from here on (schema renames, rule updates, metadata writes) runs
				// inside this transaction. The commit sits in the finally block and the rollback
				// in the catch block.
				trans = _connection.StartTransaction();

				// May rename the physical table and drop or repopulate views when contracts are
				// added or removed. It reports the object type change, which decides the index
				// sync mode after the schema sync.
				UpdateCompositeObjectTableSchema(targetTableMeta, currentTableMeta, _context, _connection, out var objectTypeChangeType);

				((ISessionContextEx)_context).SetAdditionalData(ChangeLogger.ToPublish, false, true);

				// Rules saved in the same batch are left alone. Otherwise rules and user business
				// rules that reference removed fields are cleaned up.
				if (!ruleSet.Contains(_targetTableRef))
				{
					UpdateRules(removeFields);
				}

				// New fields first get the ForeignKey type flag when they are listed in
				// ValidatedFields.
				if (newFields.Count > 0)
				{
					EnsureFieldTypesAreSet(cliTable, newFields);
					//Adding new fields to all member tables
					if (IsGroupBase)
					{
						// A group base propagates new fields to every table in _tables, including
						// the base, and registers each table for the schema sync once. An existing
						// field of the same name throws for the admin UI. For other sources the
						// existing field is kept.
						foreach (var t in _tables.Keys.Select(t => GetForEdit(t)))
						{
							if (targetSync.UpdatedBusinessObjectDefinitions.All(td => td.TableRef != t.TableRef))
							{
								targetSync.UpdatedBusinessObjectDefinitions.Add(t);
							}

							foreach (var f in newFields)
							{
								if (t.Fields.ContainsKey(f.FieldName))
								{
									if (_sourceInfo.Source == ChangeLogger.AdminUi)
									{
										throw new CompositeTableException(S._E("Field with the same name '{0}' already exits in '{1}'. Please select different field name.", f.FieldName, t.DisplayName));
									}
								}
								else
								{
									t.Fields.Add(f.FieldName, f);
								}

								// Validation list bindings of the target's new fields are copied
								// only to member tables that lack them, so member-specific
								// bindings stay.
								if (targetTableMeta.ValidatedFields.ContainsKey(f.FieldName) && !t.ValidatedFields.ContainsKey(f.FieldName))
								{
									t.ValidatedFields.Add(f.FieldName, targetTableMeta.ValidatedFields[f.FieldName]);
								}
							}
						}
					}
					else
					{
						// Outside groups, the fields are added only to the target. Name collisions
						// were already rejected above.
						var tableMeta = GetForEdit(_targetTableRef);
						if (targetSync.UpdatedBusinessObjectDefinitions.All(td => td.TableRef != _targetTableRef))
						{
							targetSync.UpdatedBusinessObjectDefinitions.Add(tableMeta);
						}
						newFields.ForEach(f => tableMeta.Fields.Add(f.FieldName, f));
					}
				}

				// Out variables shared by the TryGetValue lambdas in the switch below.
				IFieldMetaData baseField = null;
				FieldMetaData modifiedField = null;
				List<string> deletedFts;
				// deletedFts collects full text fields that must leave the index: fields no longer
				// on the target or being removed, plus either every current index field (when the
				// target no longer has an index) or the fields taken out of it. Example: current
				// index {Subject, Notes} with Notes removed gives [Notes]. Duplicates can occur
				// and do no harm because removal is by key.
				if (currentTableMeta.FullTextSearchIndex != null)
				{
					deletedFts = currentTableMeta.FullTextSearchIndex.Fields.Keys.Where(f => !targetTableMeta.Fields.ContainsKey(f) || removeFields.Contains(f)).ToList();
					if (targetTableMeta.FullTextSearchIndex == null)
					{
						deletedFts.AddRange(currentTableMeta.FullTextSearchIndex.Fields.Keys.ToList());
					}
					else
					{
						deletedFts.AddRange(currentTableMeta.FullTextSearchIndex.Fields.Keys
								.Where(f => !targetTableMeta.FullTextSearchIndex.Fields.ContainsKey(f)).ToList());
					}
				}
				else
				{
					deletedFts = new List<string>();
				}

				// Brings the target's own index in line with the list before it is propagated
				// below.
				if (targetTableMeta.FullTextSearchIndex != null)
				{
					deletedFts.ForEach(f => targetTableMeta.FullTextSearchIndex.Fields.Remove(f));
				}

				// Each object type has its own follow-up work that keeps related definitions
				// consistent with the edited target.
				switch (targetTableMeta.ObjectType)
				{
					// A composite view that lost all its contracts becomes a base table. Indexes
					// over fields of the removed contracts are dropped first.
					case ObjectType.BaseTable:
						if (currentTableMeta.ObjectType == ObjectType.CompositeView)
						{
							ProcessDeletedContracts(targetTableMeta, currentTableMeta);
						}
						break;

					// Subtype: fields updated here take the localizable flag from the base. The
					// base's full text fields are merged in, and base-owned fields that the base
					// does not index are taken out. Example: base indexes only Subject, so a
					// subtype entry for base field Notes is removed while its own field Serial
					// stays.
					case ObjectType.GroupSubtype:
						//TableMetaData will propagate to member table after UpdateDb of Group base table
						updateFields.ForEach(f =>
						{
							if (_baseTableMeta.Fields.TryGetValue(f, out baseField) && targetTableMeta.Fields.TryGetValue(f, out modifiedField))
							{
								modifiedField.IsLocalizable = baseField.IsLocalizable;
							}
						});
						if (_baseTableMeta.FullTextSearchIndex != null)
						{
							if (targetTableMeta.FullTextSearchIndex == null)
							{
								targetTableMeta.FullTextSearchIndex = new FullTextSearchIndexMetaData();
							}
							foreach (var p in _baseTableMeta.FullTextSearchIndex.Fields.Where(p => !targetTableMeta.FullTextSearchIndex.Fields.ContainsKey(p.Key)))
							{
								targetTableMeta.FullTextSearchIndex.Fields.Add(p.Key, p.Value as FullTextSearchIndexField);
							}

							foreach (var k in targetTableMeta.FullTextSearchIndex.Fields.Keys
										.Where(f => _baseTableMeta.Fields.ContainsKey(f) && !_baseTableMeta.FullTextSearchIndex.Fields.ContainsKey(f)).ToList())
							{
								targetTableMeta.FullTextSearchIndex.Fields.Remove(k);
							}
						}
						break;
					// Group base: for members not saved separately in this batch, updated fields
					// take the localizable flag from the base, preferring the base definition
					// already edited in _modifications.
					case ObjectType.GroupBase:
						foreach (var tn in _tables.Keys.Where(t => t != _baseTableMeta.TableRef))
						{
							if (!updateTableRefSet.Contains(tn))
							{
								//Applying all changes in base table to each member tables
								var memberTableMeta = GetForEdit(tn);
								if (!_modifications.TryGetValue(_baseTableMeta.TableRef, out var currentBaseTableMeta))
								{
									currentBaseTableMeta = (TableMetaData)_baseTableMeta;
								}
								updateFields.ForEach(f =>
								{
									if (memberTableMeta.Fields.TryGetValue(f, out modifiedField) && ((ITableMetaData)currentBaseTableMeta).Fields.TryGetValue(f, out baseField))
									{
										modifiedField.IsLocalizable = baseField.IsLocalizable;
									}
								});
							}
						}
						// Every member receives the target's full text fields and loses
						// deletedFts. A member index left without fields becomes null. When the
						// stored base has no index but the target now has one, members get an
						// index and the fields are added.
						foreach (var t in _tables.Keys.Where(t => t != _baseTableMeta.TableRef))
						{
							//Applying all changes in base table to each member tables
							var memberTableMeta = GetForEdit(t);
							if (_baseTableMeta.FullTextSearchIndex != null)
							{
								if (memberTableMeta.FullTextSearchIndex == null)
								{
									memberTableMeta.FullTextSearchIndex = new FullTextSearchIndexMetaData();
								}
								if (targetTableMeta.FullTextSearchIndex != null)
								{
									foreach (var p in targetTableMeta.FullTextSearchIndex.Fields.Where(p =>
										!memberTableMeta.FullTextSearchIndex.Fields.ContainsKey(p.Key)))
									{
										memberTableMeta.FullTextSearchIndex.Fields.Add(p.Key, p.Value);
									}

									foreach (var k in targetTableMeta.FullTextSearchIndex.Fields.Where(p =>
										!memberTableMeta.FullTextSearchIndex.Fields.ContainsKey(p.Key)).Select(p => p.Key).ToList())
									{
										memberTableMeta.FullTextSearchIndex.Fields.Remove(k);
									}
								}
								foreach (var k in deletedFts)
								{
									memberTableMeta.FullTextSearchIndex.Fields.Remove(k);
								}

								if (memberTableMeta.FullTextSearchIndex != null && memberTableMeta.FullTextSearchIndex.Fields.Count == 0)
								{
									memberTableMeta.FullTextSearchIndex = null;
								}
							}
							else if (targetTableMeta.FullTextSearchIndex != null)
							{
								if (memberTableMeta.FullTextSearchIndex == null)
								{
									memberTableMeta.FullTextSearchIndex = new FullTextSearchIndexMetaData();
								}
								foreach (var p in targetTableMeta.FullTextSearchIndex.Fields.Where(p =>
									!memberTableMeta.FullTextSearchIndex.Fields.ContainsKey(p.Key)))
								{
									memberTableMeta.FullTextSearchIndex.Fields.Add(p.Key, p.Value);
								}
							}
						}
						break;

					// Composite view: indexes over removed contracts are dropped, then each
					// contract table's full text settings are synced into the view. GetForEdit
					// registers those contract tables for writing.
					case ObjectType.CompositeView:
						ProcessDeletedContracts(targetTableMeta, currentTableMeta);

						foreach (var tableMetaWithoutFields in targetTableMeta.CompositeContracts.Select(c => GetForEdit(c)))
						{
							DataLayer.CompositeObjects.CompositeContractController.SyncViewFtsIndexWithContract(targetTableMeta, tableMetaWithoutFields);
						}

						break;

					// Composite base table: each view built on its contracts is updated. Views
					// saved separately in this batch are skipped unless the target ref starts with
					// "Frs_CompositeContract_".
					case ObjectType.CompositeBaseTable:
						foreach (var viewTableMeta in DataLayer.CompositeObjects.CompositeContractController.GetContractViews(_targetTableRef, _context)
																 .Select(v => GetForEdit(v)))
						{
							if (!_targetTableRef.StartsWith("Frs_CompositeContract_") && updateTableRefSet.Contains(viewTableMeta.TableRef))
							{
								continue;
							}

							if (viewTableMeta.FullTextSearchIndex != null)
							{
								// view fields derived from the target table, keyed by their source field name
								var viewFieldNames = viewTableMeta.Fields.Values
									.Where(f => f.SourceTableRef == _targetTableRef)
									.ToDictionary(f => f.SourceFieldName, f => f.FieldName);
								foreach (var deletedField in deletedFts)
								{
									// Deleted source fields are translated into the view's field
									// names through SourceFieldName, falling back to the same
									// name. Example: view field Inc_Subject with source Subject is
									// removed when Subject is deleted.
									viewTableMeta.FullTextSearchIndex.Fields.Remove(viewFieldNames.TryGetValue(deletedField, out var viewFieldName) ? viewFieldName : deletedField);
								}
							}

							//contract field view
							DataLayer.CompositeObjects.CompositeContractController.ApplyContractChangesToTable(
									   viewTableMeta, targetTableMeta, newFields, updateFields, removeFields, _context);

							// drop and restore data for views when deleting composite contracts for effect to be immediate for tools that use views
							if (updateFields.Count > 0 || removeFields.Count > 0)
							{
								// The view is dropped so field changes take effect in tools that
								// query it at once. Its name is recorded so the finally block
								// recreates it if the schema sync has not.
								DataLayer.CompositeObjects.CompositeContractController.DropCompositeView(_connection, viewTableMeta.TableName);
								compositeViewNames.Add(viewTableMeta.TableName);
							}

							// Each view is registered for the schema sync only once.
							if (targetSync.UpdatedBusinessObjectDefinitions.All(td => td.TableRef != viewTableMeta.TableRef))
							{
								targetSync.UpdatedBusinessObjectDefinitions.Add(viewTableMeta);
							}

							// An index definition with no fields is stored as null, never as an
							// empty index.
							if (viewTableMeta.FullTextSearchIndex != null && viewTableMeta.FullTextSearchIndex.Fields.Count == 0)
							{
								viewTableMeta.FullTextSearchIndex = null;
							}
						}
						break;
				}

				// The contract mapping model is updated from the before and after definitions
				// inside the transaction.
				DataLayer.CompositeObjects.CompositeContractController.UpdateContractMappingModel(_context, _connection, targetTableMeta, currentTableMeta);

				if (targetTableMeta.FullTextSearchIndex != null && targetTableMeta.FullTextSearchIndex.Fields.Count == 0)
				{
					targetTableMeta.FullTextSearchIndex = null;
				}

				// One sync applies every registered definition. Any errors are copied into result,
				// and a failure throws with the marker key so the catch block rolls back without
				// adding a duplicate message.
				schemaSyncResult = DataLayer.DbMaintenance.DBMaintain.FullSyncMetaData(targetSync);

				if (schemaSyncResult.Errors.Any())
				{
					result.AddErrors(schemaSyncResult.Errors);
				}
				
				if (!schemaSyncResult.Ok)
				{
					throw new Exception("DBMaintain.FullSyncMetaData has errors.") { Data = { { SyncResultAlreadyHasTheErrorMessages, true } } };
				}

				result.AddWarnings(schemaSyncResult.Warnings);
				result.Ok = schemaSyncResult.Ok;

				// After a switch between simple table and composite view, indexes are synced field
				// by field so the ModificationID cleanup below runs.
				if (objectTypeChangeType == ObjectTypeChangeType.SimpleToCompositeView || objectTypeChangeType == ObjectTypeChangeType.CompositeViewToSimple)
				{
					syncIndexMethod = DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.Field;
				}

				if (syncIndexMethod == DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.Field)
				{
					// cleanup ModificationID which may refer to indexes that do not exist anymore
					DataLayer.TableExtension.SyncMetaWithSchemaIndexes(cliTable, _context, true, _connection);
				}

				// Persists every cached definition except related tables that are saved separately
				// in this batch.
				WriteIntoMetaData(_targetTableRef, _modifications, newTableRefSet, updateTableRefSet);

				DataLayer.AuditHistoryTableMetadata.AfterTableUpdated(cliTable.TableRef, _context);
			}
			catch (Exception ex)
			{
				// Rolling back and nulling trans stops the finally block from committing.
				if (trans != null)
				{
					// roll back here
					trans.Rollback();
					trans = null;
				}

				// Sync failures already put their messages into result. Any other exception adds a
				// single "Failed to change" line.
				if (!ex.Data.Contains(SyncResultAlreadyHasTheErrorMessages))
				{
					result.AddError(String.Format("Failed to change {0}: {1}", cliTable.TableRef, ex.Message));
				}
				return null;
			}
			finally
			{
				// Runs on success and on failure: every view dropped above that does not exist now
				// is recreated from its definition as read back from the database.
				foreach (var viewName in compositeViewNames.Where(v => !SchemaQuery.ViewExists(_connection, v)))
				{
					DataLayer.DbMaintenance.DBMaintainOperations.RecreateCompositeView(
						DataLayer.DbMaintenance.DBMaintainOperations.GetViewMetaWithFieldsFromDatabase(compositeObjects[viewName], _context, _connection)
						, _context, _connection);
				}

				// Reached non-null only when no exception occurred after StartTransaction.
				if (trans != null) // may already roll back
				{
					// explicit commit
					trans.Commit();
				}

				// Full text delta operations are applied only after a successful sync, each in a
				// delete or add phase. A failing operation adds an error but does not stop the
				// others.
				if (schemaSyncResult  != null && schemaSyncResult.Ok)
				{
					foreach (var deltaOp in schemaSyncResult.FtsDeltaOps)
					{
						try
						{
							if (deltaOp.Kind == DataLayer.DbMaintenance.FtsOpKind.Delete)
							{
								// delete
								deltaOp.Delta.ApplyDeletePhase(_connection, deltaOp.TableName);
							}
							else
							{
								// add
								deltaOp.Delta.ApplyAddPhase(_connection, deltaOp.TableName);
							}
						}
						catch (Exception ex)
						{
							result.AddError(String.Format("Failed to sync FTS index for {0} when updating {1}: {2}", deltaOp.TableName, cliTable.TableRef, ex.Message));
						}
					}
				}

				// Recreates missing full text indexes for modified tables. The target always
				// qualifies. Other tables qualify only when they are neither inserted in this
				// batch nor still pending in remainingBoSet, whose own saves handle them. Failures
				// are recorded, not thrown.
				foreach (var tableMeta in _modifications.Values.Where(t => t.FullTextSearchIndex != null))
				{
					if ((cliTable.TableRef == tableMeta.TableRef
						|| (!newTableRefSet.Contains(tableMeta.TableRef)
							&& !remainingBoSet.Contains(tableMeta.TableRef)))
						&& !DataLayer.SchemaQuery.FullTextIndexExists(_connection, tableMeta.TableName))
					{
						try
						{
							DataLayer.DDL.RecreateFullTextSearchIndex(_connection, _context, tableMeta);
						}
						catch (Exception ex)
						{
							result.AddError(String.Format("Failed to recreate FTS index for {0} on change to {1}: {2}", tableMeta.TableName, cliTable.TableRef, ex.Message));
						}
					}
				}
			}

			if (traceLoggingIsEnabled)
			{
				var tempContext = ContextConverter.Convert(_context);
				// Reads the client address from HttpContext.Current.Request, so timing is logged
				// only inside a web request.
				Log.Instance.LogPerformance(tempContext, System.Web.HttpContext.Current.Request.UserHostAddress, startDateTime, "CompositeTable.ApplyChanges", SubSystemID.LogSubsystemREM.ToString(), $"Update BO {cliTable.TableRef}");
			}

			if (!schemaSyncResult.Ok)
			{
				return null;
			}

			// Returns the definition re-read from the writable store, so the caller gets what was
			// actually saved.
			return DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(_targetTableRef, _context, _connection);
		}


		/// <summary>
		/// Creates a new business object from cliTable.
		/// </summary>
		/// <param name="cliTable"></param>
		/// <param name="newConds"></param>
		/// <param name="baseModified"></param>
		/// <param name="result"></param>
		/// <param name="autoAddRule">Adds the default rule metadata for the new business object</param>
		/// <returns></returns>
		public TableMetaData CreateBusinessObject(TableMetaData cliTable,
				   Dictionary<string, string> newConds,
				   DateTime baseModified,
				   SyncResult result,
				   bool autoAddRule = true)
		{
			// Unlike ApplyChanges, the timing here is logged in the finally block, so failed
			// creations are timed as well.
			var traceLoggingIsEnabled = Log.Instance.IsPerformanceLogEnabled(_context.ApplicationID(), out var startDateTime);
			DataLayer.ITransaction trans = null;
			SyncResult schemaSyncResult = null;
			try
			{
				result.Ok = true;

				// The object type is derived from the client definition before validation and
				// InitializeTargetMetadata.
				SetObjectType(cliTable);

				// Condition texts are parsed only for interactive saves. Other sources are
				// expected to supply parsed conditions.
				if (_sourceInfo.Source == ChangeLogger.AdminUi && !ApplyRelationshipConditions(cliTable, newConds, result))
				{
					return null;
				}

				BusinessObjectValidator.Validate(cliTable, _context, _connection);
				InitializeTargetMetadata(cliTable);
				if (_sourceInfo.Source == ChangeLogger.AdminUi)
				{
					CheckSystemRights(cliTable);
				}

				// All fields get the ForeignKey flag when validated. With no stored definition
				// every contract counts as added, so contract fields are added straight into
				// cliTable.
				EnsureFieldTypesAreSet(cliTable);
				SyncDerivedFieldsToContractChanges(cliTable, null);

				if (IsGroupSubtype)
				{
					// Interactive subtype creation fails if the group base changed after the
					// designer loaded it.
					if (_sourceInfo.Source == ChangeLogger.AdminUi && GroupLastModifiedDate != baseModified)
					{
						result.AddError(S._S("Data conflict - the data (group object) was modified outside of your session."));
						return null;
					}

					//Base type property restriction
					var errProp = FindDifference(_baseTableMeta, cliTable, InheritedProperties);

					if (errProp != null)
					{
						result.AddError(S._S("{0} property should be the same for group base table {1} and members table {2}", errProp, _baseTableMeta.DisplayName, cliTable.DisplayName));
						return null;
					}

					// Sources other than the admin UI get missing base fields merged into the
					// subtype, unless the base definition came from the session's own batch data.
					// The flag reflects the GetForEdit call just above.
					var isTableUpdate = _sourceInfo.Source != ChangeLogger.AdminUi;
					var baseTableMeta = GetForEdit(_baseTableMeta.TableRef);
					if (isTableUpdate && !this._isNewMetadataFromMetadataPatchContext) // allow new subtype from complete meta data definition
					{
						MergeMemberFromBase(baseTableMeta, cliTable);
					}

					// Every base field must exist in the subtype. Differing copies are replaced by
					// the base definition, so the group stays authoritative.
					foreach (var field in baseTableMeta.Fields)
					{
						if (!cliTable.Fields.TryGetValue(field.Key, out var clientField))
						{
							result.AddError(S._S("Field {0} cannot be removed because it belongs to group base object {1}.",
								field.Value.FieldName, _baseTableMeta.DisplayName));
						}
						else if (!BusinessObjectCtrl.IsEqual(clientField, field.Value, true))
						{
							cliTable.Fields[field.Key] = field.Value;
						}
					}
				}

				// Registers the new table's fields (the first owner of a name wins) and indexes.
				// An index name already owned by another table is an error.
				foreach (var field in cliTable.Fields)
				{
					if (!_fields.ContainsKey(field.Key))
						_fields.Add(field.Key, new Pair<IFieldMetaData, ITableMetaData>(field.Value, cliTable));
				}

				foreach (var index in cliTable.Indexes)
				{
					if (!_indexes.ContainsKey(index.Key))
					{
						_indexes.Add(index.Key, new Pair<RevisionM.ReadOnly.IIndexMetaData, ITableMetaData>(index.Value, cliTable));
					}
					else
					{
						result.AddError(S._S("Index {0} appears in two tables: new one {1} and {2}", index.Key, cliTable.DisplayName, _indexes[index.Key].second.TableRef));
					}
				}

				if (!result.Ok)
				{
					return null;
				}

				// A new definition starts with the minimum modification time.
				cliTable.LastModified = DateTime.MinValue;

				// Adding the table to _tables lets the later GetForEdit(_targetTableRef) return
				// this same object instead of reading the store.
				_tables.Add(cliTable.TableRef, cliTable);

				var newTableRefSet = FindInsertingTableRefInAdditionalData(_context);
				var updateTableRefSet = FindItemSetInAdditionalData(_context, "UpdateBusinessObjects");

				// All relationships except ones named AuditHistoryRelationship are treated as new,
				// so each is validated and mirrored onto its other table.
				ApplyRelationshipsDifference(cliTable, new string[] { }, new string[] { }, cliTable.Relationships
											 .Where(w => w.Value.DesignerName != "AuditHistoryRelationship")
											 .Select(rel => rel.Key), newTableRefSet, updateTableRefSet, result);
				if (!result.Ok)
				{
					return null;
				}

				var auditBaseTableName = "Audit_" + cliTable.TableRef.Substring(0, cliTable.TableRef.IndexOf("#") + 1);

				// Indexes are synced field by field. Only the new definition is registered here,
				// and related tables edited above are written later by WriteIntoMetaData.
				var sync = new DataLayer.DbMaintenance.DBMaintain.SyncMetaDataParam(DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.Field)
				{
					SessionContext = _context
					,
					Connection = _connection
					,
					NewBusinessObjectDefinitions = new List<TableMetaData>()
					,
					UpdatedBusinessObjectDefinitions = new List<TableMetaData>()
					,
					DeletedBusinessObjectDefinitions = new List<TableMetaData>()
					,
					            ThrowExceptionOnAnyError = _sourceInfo.Source == ChangeLogger.AdminUi
           ,
           ThrowExceptionOnAnyWarning = false // e.g., adding fields to subtypes where storage type does not match. we do not want to throw exception because it will crash in upgrade anyway.
           ,
           UpdateMetadata = false
           ,
           GridSet = FindItemSetInAdditionalData(_context, "Grids")
				};
				sync.UpdateAuditMetadata = !updateTableRefSet.Contains(auditBaseTableName) &&
					!newTableRefSet.Contains(auditBaseTableName);
				sync.NewBusinessObjectDefinitions.Add(cliTable);

				trans = _connection.StartTransaction();

				// isNewlyCreatedObject skips table renames and contract data population, since no
				// physical object exists yet.
				UpdateCompositeObjectTableSchema(cliTable, null, _context, _connection, out var objectTypeChangeType, true);

				schemaSyncResult = DataLayer.DbMaintenance.DBMaintain.FullSyncMetaData(sync);
				
				if (schemaSyncResult.Errors.Any())
				{
					result.AddError(string.Format("Failed to sync schema on creating {0}: ", cliTable.TableRef));
					result.AddErrors(schemaSyncResult.Errors);
				}

				if (!schemaSyncResult.Ok)
				{
					throw new Exception("DBMaintain.FullSyncMetaData has errors.") { Data = { { SyncResultAlreadyHasTheErrorMessages, true } } };
				}

				result.AddWarnings(schemaSyncResult.Warnings);
				result.Ok = schemaSyncResult.Ok;

				((ISessionContextEx)_context).SetAdditionalData(ChangeLogger.ToPublish, false, true);

				// ToPublish is set to false before the default rules are inserted and back to true
				// afterwards, so the rule insert is not published while the table insert is.
				if (autoAddRule)
				{
					// Builds rules only for system fields the new table really has (see
					// MakeDefaultRuleMetaData).
					var ruleMeta = MakeDefaultRuleMetaData(cliTable, _context);
					DataLayer.Meta.Writable.Insert(ruleMeta, _context, _connection);
				}

				((ISessionContextEx)_context).SetAdditionalData(ChangeLogger.ToPublish, true, true);

				var newTable = GetForEdit(_targetTableRef); //get metadata from the table modification
				// Index ModificationIds are read from the freshly created schema before the
				// definition is first inserted into metadata.
				DataLayer.TableExtension.SyncMetaWithSchemaIndexes(newTable, _context, false, _connection); //pull ModificationIds from database
				DataLayer.Meta.Writable.Insert(newTable, _context, _connection);
				// The target is left out because it was just inserted, and WriteIntoMetaData would
				// otherwise update it a second time.
				WriteIntoMetaData(_targetTableRef, _modifications.Where(m => m.Key != _targetTableRef).ToDictionary(m => m.Key, m => m.Value), newTableRefSet, updateTableRefSet);

				DataLayer.CompositeObjects.CompositeContractController.UpdateContractMappingModel(_context, _connection, cliTable, null);

				// Unlike ApplyChanges, the commit happens inside the try block, and nulling trans
				// stops the catch block from rolling back a committed transaction.
				trans.Commit();
				trans = null;

				return result.Ok ? DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(_targetTableRef, _context, _connection) : null;
			}
			catch (Exception ex)
			{
				if (trans != null)
				{
					// roll back here
					trans.Rollback();
					trans = null;
				}
				
				if (!ex.Data.Contains(SyncResultAlreadyHasTheErrorMessages))
				{
					// The full exception text goes into result and the log whenever the sync did
					// not already report its own errors.
					result.AddError("Failed to create {0}: {1}", cliTable.TableRef, ex.ToString());
					_logAccess.LogError(SubSystemID.LogSubsystemREMGUI, LoggingContext.FromSessionContext(_context), ex);
				}
				return null;
			}
			finally
			{
				if (schemaSyncResult != null && schemaSyncResult.Ok)
				{
					foreach (var deltaOp in schemaSyncResult.FtsDeltaOps)
					{
						try
						{
							if (deltaOp.Kind == DataLayer.DbMaintenance.FtsOpKind.Delete)
							{
								// delete
								deltaOp.Delta.ApplyDeletePhase(_connection, deltaOp.TableName);
							}
							else
							{
								// add
								deltaOp.Delta.ApplyAddPhase(_connection, deltaOp.TableName);
							}
						}
						catch (Exception ex)
						{
							result.AddError("Failed to sync FTS index for {0} when updating {1}: {2}", deltaOp.TableName, cliTable.TableRef, ex.Message);
						}
					}
				}
				// Here every modified table that has a full text definition but no index gets one,
				// without the batch filtering ApplyChanges uses.
				foreach (var tableMeta in _modifications.Values.Where(t => t.FullTextSearchIndex != null))
				{
					if (!DataLayer.SchemaQuery.FullTextIndexExists(_connection, tableMeta.TableName))
					{
						try
						{
							DataLayer.DDL.RecreateFullTextSearchIndex(_connection, _context, tableMeta);
						}
						catch (Exception ex)
						{
							result.AddError("Failed to recreate FTS index for {0} on change to {1}: {2}", tableMeta.TableName, cliTable.TableRef, ex.Message);
						}
					}
				}

				if (traceLoggingIsEnabled)
				{
					var tempContext = ContextConverter.Convert(_context);
					Log.Instance.LogPerformance(tempContext, System.Web.HttpContext.Current.Request.UserHostAddress, startDateTime, "CompositeTable.CreateBusinessObject", SubSystemID.LogSubsystemREM.ToString(), $"Create BO {cliTable.TableRef}");
				}
			}
		}

		/// <summary>
		/// Builds the default rule document as JSON text from DefaultRules and parses it. Only
		/// entries whose field exists on the table and passes FieldRuleOkForAdd are used. Example:
		/// a table with only RecId and LastModDateTime gets two defaults, two read-only rules, two
		/// required rules and one before-save rule (LastModDateTime).
		/// </summary>
		public static RuleMetaData MakeDefaultRuleMetaData(TableMetaData cliTable, ISessionContext ctx)
		{
			var sb = new StringBuilder();
			sb.AppendFormat(@"{{ TableRef:""{0}"",DefaultValues:[", cliTable.TableRef);
			// first controls the commas: one goes before every entry except the first of each
			// section, giving valid JSON even when a section is empty.
			var first = true;
			var fieldMDInitArr = DefaultRules.Where(md => cliTable.Fields.ContainsKey(md.FieldName) && FieldRuleOkForAdd(md.FieldName, ctx)).ToArray();

			foreach (var md in fieldMDInitArr.Where(md => md.DefaultValues != ""))
			{
				if (!first)
					sb.Append(",");
				sb.Append(md.DefaultValues);
				first = false;
			}

			sb.Append(@"],AutoFill:{},ReadOnlyExpressions:{");
			first = true;
			foreach (var md in fieldMDInitArr.Where(md => md.ReadOnlyExpressions != ""))
			{
				if (!first)
					sb.Append(",");
				sb.Append(md.ReadOnlyExpressions);
				first = false;
			}
			sb.Append(@"},RequiredExpressions:{");
			first = true;
			foreach (var md in fieldMDInitArr.Where(md => md.RequiredExpressions != ""))
			{
				if (!first)
					sb.Append(",");
				sb.Append(md.RequiredExpressions);
				first = false;
			}
			sb.Append(@"},BeforeSaveValues:[");
			first = true;
			foreach (var md in fieldMDInitArr.Where(md => md.BeforeSaveValues != ""))
			{
				if (!first)
					sb.Append(",");
				sb.Append(md.BeforeSaveValues);
				first = false;
			}
			sb.Append("],LinkIdMap:{},ValidationTableIdMap:{}}");

			var result = JsonReadWrite.JsonObject.JsonToObject<RevisionM.RuleMetaData>(sb.ToString());
			// Trailing '#' characters are trimmed for display names only. Example: "Incident#"
			// gives "Initialization Rule for Incident.RecId (Default)".
			var tableName = result.TableRef.EndsWith("#") ? result.TableRef.TrimEnd('#') : result.TableRef;

			if (result.DefaultValues != null)
			{
				foreach (var l in result.DefaultValues)
					l.Name = String.Format("Initialization Rule for {0}.{1} (Default)", tableName, l.FieldName);
			}

			if (result.DefaultValues != null)
			{
				// Read-only and required rules are keyed by field name, so the name comes from the
				// dictionary key.
				foreach (var l in result.ReadOnlyExpressions)
					l.Value.Name = string.Format("Read-Only Rule for {0}.{1} (Default)", tableName, l.Key);
			}

			if (result.DefaultValues != null)
			{
				foreach (var l in result.RequiredExpressions)
					l.Value.Name = string.Format("Required Rule for {0}.{1} (Default)", tableName, l.Key);
			}

			if (result.BeforeSaveValues != null)
			{
				foreach (var l in result.BeforeSaveValues)
					l.Name = string.Format("Before-save Rule for {0}.{1}", tableName, l.FieldName);
			}

			return result;
		}

		/// <summary>
		/// Gathers the table's currency fields plus new currency fields. LookupExternal tables are
		/// skipped. The configured currency validation list must exist, or the method throws. The
		/// first value of the first matching list then becomes the validator of each currency code
		/// field whose ValidatedIdFieldRef ends with "_CurrencyValid".
		/// </summary>
		public void UpdateCurrencyValidation(TableMetaData tableMeta, List<FieldMetaData> newFields, ISessionContext context, IConnection connection)
		{
			List<KeyValuePair<string, FieldMetaData>> currencyFields = tableMeta.Fields.Where(dtype => dtype.Value.DataType == DBDataType.Currency).ToList();

			if (newFields != null)
			{
				newFields.ForEach(fe =>
				{
					if (fe.DataType == DBDataType.Currency)
					{
						currencyFields.Add(new KeyValuePair<string, FieldMetaData>(fe.FieldName, fe));
					}
				});
			}

			if ((currencyFields.Count > 0) && (tableMeta.ObjectType != ObjectType.LookupExternal))
			{
				string currencyValidationListName = CurrencyController.GetCurrencyValidationListName(connection);
				var currencyValidationLists = BusinessObjectCtrl.GetValidationListsByName(currencyValidationListName, context, connection);

				if (!currencyValidationLists.Any())
				{
					throw new CompositeTableException(S._E("Validation List {0} is required for currency data field. Please Verify if it is not altered", currencyValidationListName));
				}

				string[] validatorRef = currencyValidationLists.First();

				// Bindings are updated only when the table already has validated fields. Each
				// currency field's code field is looked up directly by name among them.
				if (currencyValidationLists.Any() && tableMeta.ValidatedFields.Count > 0)
				{
					currencyFields.ForEach(fe =>
					{
						var currencyCodeFieldName = CurrencyController.GetCurrencyCodeFieldName(fe.Value);
						if (tableMeta.ValidatedFields[currencyCodeFieldName].ValidatedIdFieldRef.EndsWith("_CurrencyValid"))
						{
							tableMeta.ValidatedFields[currencyCodeFieldName].ValidatorRef = validatorRef[0];
						}
					});
				}
			}

		}

		/// <summary>
		/// Looks the table up in the session's "BusinessObjects" batch dictionary. Returns null
		/// when the context has no additional data, the key is absent or the ref is not in the
		/// batch.
		/// </summary>
		public static ITableMetaData FindTableForSaveFromAdditionalData(ISessionContext context, string tableRef)
		{
			if (!(context is ISessionContextEx ctx))
			{
				return null;
			}

			var additionalData = ctx.AdditionalData();
			if (additionalData == null)
			{
				return null;
			}

			if (!additionalData.TryGetValue("BusinessObjects", out var businessObjectsDictObj))
			{
				return null;
			}

			// The stored value is cast to Dictionary<string, TableMetaData>, so whatever writes
			// "BusinessObjects" must use exactly that type.
			if (((Dictionary<string, TableMetaData>)businessObjectsDictObj).TryGetValue(tableRef, out var tableMeta))
			{
				return tableMeta;
			}

			return null;
		}

		/// <summary>
		/// Reads the per-table set of field names added in this batch from "NewFields". Every miss
		/// yields a new empty set, while a hit returns the stored set itself.
		/// </summary>
		public static HashSet<string> FindNewFieldsFromAdditionalData(ISessionContext context, string tableRef)
		{
			if (!(context is ISessionContextEx ctx))
			{
				return new HashSet<string>();
			}

			var additionalData = ctx.AdditionalData();
			if (additionalData == null)
			{
				return new HashSet<string>();
			}

			if (!additionalData.TryGetValue("NewFields", out var newFieldsDictObj))
			{
				return new HashSet<string>();
			}

			if (((Dictionary<string, HashSet<string>>)newFieldsDictObj).TryGetValue(tableRef, out var newFields))
			{
				return newFields;
			}

			return new HashSet<string>();
		}

		/// <summary>
		/// Generic lookup of a string set stored under key, used for "Grids", "Rules" and
		/// "UpdateBusinessObjects". Misses yield a new empty set.
		/// </summary>
		public static HashSet<string> FindItemSetInAdditionalData(ISessionContext context, string key)
		{
			if (!(context is ISessionContextEx ctx))
			{
				return new HashSet<string>();
			}

			var additionalData = ctx.AdditionalData();
			if (additionalData == null)
			{
				return new HashSet<string>();
			}

			if (!additionalData.TryGetValue(key, out var itemSetObj))
			{
				return new HashSet<string>();
			}

			return (HashSet<string>)itemSetObj;
		}

		/// <summary>
		/// Builds a new dictionary of the six standard system fields on each call. RecId is a
		/// unique identifier sized to a GUID for the application, CreatedBy and LastModBy are
		/// 30-character text, and ReadOnly is the only nullable one. CheckSystemRights compares a
		/// new object's system fields against these.
		/// </summary>
		public static Dictionary<string, IFieldMetaData> GetDefaultSystemFields(ISessionContext context)
		{
			var defaultSystemFields = new Dictionary<string, IFieldMetaData>
			{
				{
					"RecId",
					new FieldMetaData
					{
						FieldName = "RecId",
						DisplayName = "Record Identifier",
						Description = "Uniquely identifies the definition record.",
						DataType = DBDataType.UniqueIdentifier,
						Length = DataLayer.ODB.NewGuid(context.ApplicationID()).Length,
						Unique = true,
						Stored = true,
						HideFromUI = true,
						Nullable = false,
						CommonlySearched = false,
						System = true
					}
				},
				{
					"CreatedBy",
					new FieldMetaData
					{
						FieldName = "CreatedBy",
						DisplayName = "Created By",
						Description = "The user who created this record.",
						DataType = DBDataType.Text,
						Length = 30,
						Unique = false,
						Stored = true,
						HideFromUI = false,
						Nullable = false,
						CommonlySearched = false,
						System = true
					}
				},
				{
					"CreatedDateTime",
					new FieldMetaData
					{
						FieldName = "CreatedDateTime",
						DisplayName = "Created On",
						Description = "Date time record was created.",
						DataType = DBDataType.DateTime,
						Unique = false,
						Stored = true,
						HideFromUI = false,
						Nullable = false,
						CommonlySearched = false,
						System = true
					}
				},
				{
					"LastModBy",
					new FieldMetaData
					{
						FieldName = "LastModBy",
						DisplayName = "Modified By",
						Description = "The last user to modify the record.",
						DataType = DBDataType.Text,
						Length = 30,
						Unique = false,
						Stored = true,
						HideFromUI = false,
						Nullable = false,
						CommonlySearched = false,
						System = true
					}
				},
				{
					"LastModDateTime",
					new FieldMetaData
					{
						FieldName = "LastModDateTime",
						DisplayName = "Modified On",
						Description = "The date and time the record was last modified.",
						DataType = DBDataType.DateTime,
						Unique = false,
						Stored = true,
						HideFromUI = false,
						Nullable = false,
						CommonlySearched = false,
						System = true
					}
				},
				{
					"ReadOnly",
					new FieldMetaData
					{
						FieldName = "ReadOnly",
						DisplayName = "ReadOnly",
						Description = "Allows object change its state to read only mode.",
						DataType = DBDataType.Flag,
						Unique = false,
						Stored = true,
						HideFromUI = true,
						Nullable = true,
						CommonlySearched = false,
						System = true
					}
				}
			};

			return defaultSystemFields;

		}

		#region private methods

		private TableMetaData GetWritableTableMeta(string tableRef)
		{
			// Thin wrapper over the writable metadata read for the current context and connection.
			return DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(tableRef, _context, _connection);
		}

		/// <summary>
		/// Parses each condition text into the relationship with the same key in cliTable, which
		/// must exist. Parsing runs in the designer evaluation context without detailed validation.
		/// The first failing condition adds an error and returns false, so later conditions stay
		/// unparsed.
		/// </summary>
		private bool ApplyRelationshipConditions(TableMetaData cliTable, Dictionary<string, string> newConds, SyncResult result)
		{
			foreach (var newCond in newConds)
			{
				var rel = cliTable.Relationships[newCond.Key];
				var stat = new NMDStatus(_context, cliTable, newCond.Key)
				{
					functionEvalContext = ExpressionFunction.EvalContext.Designer,
					doDetailedValidation = false
				};
				var newExpr = ExpressionParser2.ParseExpression(ExpressionController.GetWrappedExpression(newCond.Value), stat);
				if (stat.Ok())
				{
					rel.Condition = newExpr;
				}
				else
				{
					var msg = S._S("Relationship {0}: condition error: {1}", rel.DesignerName, stat.ComposeMessage());
					result.AddError(msg);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Same pattern for Rel2 join conditions, parsed in the context of the table on the other
		/// end. A parse failure, or a Rel2 without a JoinCondition, adds an error and stops.
		/// </summary>
		internal bool ApplyRel2Conditions(TableMetaData cliTable, Dictionary<string, string> newRel2Conds, SyncResult result)
		{
			foreach (var newCond in newRel2Conds)
			{
				var rel2 = cliTable.Rel2[newCond.Key];
				var tableMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>(rel2.TableRefThere, _context, _connection);

				var stat = new NMDStatus(_context, cliTable, tableMeta.TableRef, tableMeta.DesignerName)
				{
					functionEvalContext = ExpressionFunction.EvalContext.Designer,
					doDetailedValidation = false
				};

				var newExpr2 = newCond.Value;
				// Texts not already starting with "$(" are wrapped, so both bare and wrapped input
				// can be passed.
				if (!newExpr2.StartsWith("$("))
				{
					newExpr2 = "$(" + newExpr2 + ")";
				}

				var newExpr = ExpressionParser2.ParseExpression("$(" + newExpr2 + ")", stat);

				if (stat.Ok() && rel2.JoinCondition != null)
				{
					rel2.JoinCondition.Condition = newExpr;
				}
				else
				{
					var msg = S._S("Relationship {0}: condition error: {1}", rel2.HereName, stat.ComposeMessage());
					result.AddError(msg);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The old side comes from the stored target. When creating there is none, so every client
		/// Rel2 counts as new.
		/// </summary>
		private void FindRel2Difference(ITableMetaData cliTable, List<string> upRels, List<string> rmRels, List<string> newRels)
		{
			var currRel2 = cliTable.Rel2;
			var oldRel2 = _targetTableMeta != null
							? new ReadOnlyDictionary<string, IRel2MetaData>(_targetTableMeta.Rel2.ToDictionary(p => p.Key, p => (IRel2MetaData)p.Value))
							: new ReadOnlyDictionary<string, IRel2MetaData>();

			FindRel2Difference(currRel2, oldRel2, upRels, rmRels, newRels);
		}

		/// <summary>
		/// Same three-way split as FindRelationshipsDifference, using
		/// BusinessObjectCtrl.IsRel2Equal. Example: old {x, y}, current {y changed, z} gives rm
		/// [x], up [y], new [z].
		/// </summary>
		private static void FindRel2Difference(IReadOnlyDictionary<string, IRel2MetaData> currRel2, IReadOnlyDictionary<string, IRel2MetaData> oldRel2,
											 List<string> upRels, List<string> rmRels, List<string> newRels)
		{
			//find update & remove
			foreach (var rel2 in oldRel2)
			{
				if (!currRel2.TryGetValue(rel2.Key, out var clientRel2))
				{
					rmRels.Add(rel2.Key);
				}
				else
				{
					if (!BusinessObjectCtrl.IsRel2Equal(rel2.Value, clientRel2))
					{
						upRels.Add(rel2.Key);
					}
				}
			}
			//find new
			newRels.AddRange(currRel2.Where(rel2 => !oldRel2.ContainsKey(rel2.Key)).Select(rel2 => rel2.Key));
		}

		/// <summary>
		/// Super administrators bypass every check. On update, a system object may not be changed
		/// at all, and the stored system fields are the reference. On create, subtypes (base known)
		/// are not checked, and other objects use DefaultSystemFields. Both directions are
		/// compared, so system fields may be neither added, changed nor removed. Example: raising
		/// CreatedBy's length from 30 throws.
		/// </summary>
		private void CheckSystemRights(TableMetaData data)
		{
			Dictionary<string, IFieldMetaData> systemFields;
			if (!AppDesignCtrl.IsSuperAdmin(_context)) //Ignore field check if admin
			{
				if (_targetTableMeta != null) //Update
				{
					//Check if modification of some fields or properties System, ListManagementEnabled or displayname is requested
					if (_targetTableMeta.System)
						throw new CompositeTableException(S._E("Altering of system object {0} or properties is not allowed.", _targetTableMeta.DisplayName));
					systemFields = _targetTableMeta.Fields.Where(fd => fd.Value.System).ToDictionary(fd => fd.Key, fd => (IFieldMetaData)fd.Value);
				}
				else
				{
					if (_baseTableMeta != null) //Create
						return;
					systemFields = DefaultSystemFields;
				}

				//Checking field changes
				if (data.Fields.Where(fd => fd.Value.System).Any(
					fd => (!systemFields.ContainsKey(fd.Key)) || (!BusinessObjectCtrl.IsEqual(fd.Value, systemFields[fd.Key], true))))
					throw new CompositeTableException(S._E("Altering of system object {0} or properties is not allowed.", data.DisplayName));

				if (systemFields.Any(fd => (!data.Fields.ContainsKey(fd.Key)) || (!BusinessObjectCtrl.IsEqual(fd.Value, data.Fields[fd.Key], true))))
					throw new CompositeTableException(S._E("Altering of system object {0} or properties is not allowed.", data.DisplayName));
			}
		}

		/// <summary>
		/// Does nothing without deleted fields or without a rule record. The rule metadata is
		/// cloned and rewritten only when some section mentions a deleted field. User business
		/// rules on the target and on every table reached through its relationships then lose their
		/// references too.
		/// </summary>
		private void UpdateRules(ICollection<string> deletedFields)
		{
			if (deletedFields.Count == 0)
			{
				return;
			}
			var ruleMeta = DataLayer.Meta.Writable.Get<RuleMetaData>(_targetTableRef, _context, _connection);
			if (ruleMeta == null)
				return;
			if (ruleMeta.DefaultValues.Any(r => deletedFields.Contains(r.FieldName))
				|| ruleMeta.AutoFill.Any(r => deletedFields.Contains(r.Key) || r.Value.Any(a => deletedFields.Contains(a.Key)))
				|| ruleMeta.BeforeSaveValues.Any(r => deletedFields.Contains(r.FieldName))
				|| ruleMeta.ReadOnlyExpressions.Any(r => deletedFields.Contains(r.Key))
				|| ruleMeta.RequiredExpressions.Any(r => deletedFields.Contains(r.Key))
				|| (ruleMeta.RegExValidationRules != null && ruleMeta.RegExValidationRules.Any(r => deletedFields.Contains(r.Key))))
			{
				var newMeta = (RuleMetaData)ruleMeta.Clone();
				// SanityCheck runs on the clone before removal, then every section, including the
				// disabled lists, drops the deleted names.
				newMeta.SanityCheck();
				foreach (var deleted in deletedFields)
				{
					newMeta.DefaultValues.RemoveAll(r => r.FieldName == deleted);
					newMeta.AutoFill.Remove(deleted);
					foreach (var af in newMeta.AutoFill)
					{
						af.Value.Remove(deleted);
					}
					newMeta.BeforeSaveValues.RemoveAll(r => r.FieldName == deleted);
					newMeta.ReadOnlyExpressions.Remove(deleted);
					newMeta.RequiredExpressions.Remove(deleted);
					if (newMeta.RegExValidationRules != null)
						newMeta.RegExValidationRules.Remove(deleted);
					newMeta.ReadOnlyDisabled.Remove(deleted);
					newMeta.RequiredDisabled.Remove(deleted);

				}
				DataLayer.Meta.Writable.Update<RuleMetaData>(newMeta, _context, _connection);
			}


			foreach (var brule in BusinessRule.GetUserBusinessRules(_context, _targetTableRef))
			{
				RemoveDeletedFieldsFromBusinessRule(deletedFields, brule);
			}

			// also potential detail tables
			var bizObjDef = DataLayer.Meta.Readonly.Get<ITableMetaData>(_targetTableRef, _context, _connection);
			foreach (var rel in bizObjDef.Relationships)
			{
				// Child business rules are found through the table ref encoded in each
				// relationship key.
				var childTableRef = TableExtension.TableRefFromRelationshipKey(rel.Key);

				foreach (var brule in BusinessRule.GetUserBusinessRules(_context, childTableRef))
				{
					RemoveDeletedFieldsFromBusinessRule(deletedFields, brule);
				}
			}

		}

		/// <summary>
		/// Only actions exposing a field-value list are touched, and a rule is saved back only when
		/// at least one entry was removed.
		/// </summary>
		private void RemoveDeletedFieldsFromBusinessRule(ICollection<string> deletedFields, BusinessRuleDef brule)
		{
			if (brule.ActionDefinition is IFieldValuesList)
			{
				var actionDef = (IFieldValuesList)brule.ActionDefinition;
				var removed = actionDef.FieldValues.RemoveAll(x => deletedFields.Contains(x.FieldName));
				if (removed > 0)
				{
					BusinessRule.UpdateUserBusinessRule(_context, brule);
				}
			}

		}

		/// <summary>
		/// Strips a case-insensitive "(other)" prefix, then accepts the table's primary key
		/// (case-insensitive) or a field flagged Unique. Example: "(other)RecId" against primary
		/// key "RecId" gives true with fieldName "RecId".
		/// </summary>
		private static bool IsUniqueField(string fieldRef, ITableMetaData tableMeta, out string fieldName)
		{
			fieldName = fieldRef.StartsWith("(other)", StringComparison.OrdinalIgnoreCase)
				? fieldRef.Substring("(other)".Length)
				: fieldRef;
			if (tableMeta.PrimaryKeyFieldRef.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			IFieldMetaData field;
			return tableMeta.Fields.TryGetValue(fieldName, out field) && field.Unique;
		}

		/// <summary>
		/// Returns one shared editable definition per ref, looked up in this order: _modifications,
		/// _tables (promoted into _modifications), the writable store, then the session batch data.
		/// Every hit is cached in _modifications, so later edits build up on the same object and
		/// WriteIntoMetaData saves them. A missing ref throws unless throwOnError is false or the
		/// ref starts with "Audit_", in which case null is returned.
		/// </summary>
		private TableMetaData GetForEdit(string tableRef, bool throwOnError = true)
		{
			_isNewMetadataFromMetadataPatchContext = false;
			TableMetaData tableMeta;
			if (_modifications.TryGetValue(tableRef, out tableMeta))
			{
				return tableMeta;
			}
			if (_tables.TryGetValue(tableRef, out tableMeta))
			{
				_modifications.Add(tableRef, tableMeta);
				return tableMeta;
			}

			tableMeta = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(tableRef, _context, _connection);
			if (tableMeta == null)
			{
				// fall back to the business object supplied for saving in the session's additional data
				tableMeta = (TableMetaData)FindTableForSaveFromAdditionalData(_context, tableRef);
				_isNewMetadataFromMetadataPatchContext = true;
			}

			if (tableMeta != null)
			{
				if (!_isNewMetadataFromMetadataPatchContext) // allow new subtype from complete meta data definition
				{
					// Store-loaded definitions get their Rel2 refreshed from the database. Batch
					// definitions keep the Rel2 they were supplied with.
					tableMeta.Rel2 = DataLayer.MetadataUtils.FetchTableRelationships(tableMeta, _context, _connection);
				}
				_modifications.Add(tableRef, tableMeta);
				return tableMeta;
			}

			if (throwOnError && !tableRef.StartsWith("Audit_"))
			{
				throw new CompositeTableException(S._E("TableRef {0} was not found.", tableRef));
			}
			return null;
		}

		/// <summary>
		/// Keeps the far side of each relationship consistent: changed and new relationships are
		/// mirrored onto the other table under the paired key, and removed ones have their pair
		/// deleted. A validation failure returns early with earlier edits already applied to the
		/// cached definitions. Enabling full text search throws when the child has no index and is
		/// not updated in this batch.
		/// </summary>
		private void ApplyRelationshipsDifference(TableMetaData cliTable,
			IEnumerable<string> upRels,
			IEnumerable<string> rmRels,
			IEnumerable<string> newRels,
			HashSet<string> newTableRefSet,
			HashSet<string> updateTableRefSet,
			SyncResult result)
		{
			TableMetaData other;
			//find update or insert
			var tableMetasRequiringMetaSync = new List<TableMetaData>();
			foreach (var key in upRels)
			{
				var tableName = RelationDesignerHelper.GetTableFromKey(key);
				// Self-relationships are skipped because cliTable already holds both ends.
				if (tableName == _targetTableRef || tableName == cliTable.TableRef) // update the one originally
				{
					continue;
				}
				other = GetForEdit(tableName);
				var updatingTable = updateTableRefSet.Contains(other.TableRef);
				if (!_ignoreValidation && !ValidateEditedRelationship(cliTable, other, key, result, _context))
				{
					return;
				}

				//now changes in cliTable.Relationship will have to be applied to other
				var pairKey = RelationDesignerHelper.ComposeSecondKey(cliTable.TableRef, key);
				var rel = cliTable.Relationships[key].MirrorRelation(other);
				other.Relationships[pairKey] = rel;
				if (cliTable.Relationships[key].FullTextSearchIndex
					&& other.FullTextSearchIndex == null
					&& !updatingTable)
				{
					throw new CompositeTableException(S._E("Full text search cannot be enabled for the relation since child object does not contain full text search fields."));
				}

				if (tableMetasRequiringMetaSync.All(t => t.TableRef != other.TableRef))
				{
					tableMetasRequiringMetaSync.Add(other);
				}

			}

			//find removed
			foreach (var key in rmRels)
			{
				var tableName = RelationDesignerHelper.GetTableFromKey(key);
				if (tableName == cliTable.TableRef)
				{
					continue;
				}
				// Removal tolerates a missing other table, and then there is no pair to delete.
				other = GetForEdit(tableName, false);
				if (other != null)
				{
					//remove paired rel from other table
					var pairKey = RelationDesignerHelper.ComposeSecondKey(cliTable.TableRef, key);
					other.Relationships.Remove(pairKey);
					if (tableMetasRequiringMetaSync.All(t => t.TableRef != other.TableRef))
					{
						tableMetasRequiringMetaSync.Add(other);
					}
				}
			}

			//add, check, mirror and insert
			foreach (var key in newRels)
			{
				var tableName = RelationDesignerHelper.GetTableFromKey(key);
				if (tableName == cliTable.TableRef)
				{
					continue;
				}
				other = GetForEdit(tableName);

				// For non-interactive sources a missing other table ends processing of the
				// remaining new relationships, which are left for that table's own save.
				if (_sourceInfo.Source != ChangeLogger.AdminUi && other == null)
				{
					return; // subtype not updated yet, this will happen later
				}

				var updatingTable = updateTableRefSet.Contains(other.TableRef);

				if (!_ignoreValidation && !ValidateEditedRelationship(cliTable, other, key, result, _context))
				{
					return;
				}

				//now changes in cliTable.Relationship will have to be applied to other
				var pairKey = RelationDesignerHelper.ComposeSecondKey(cliTable.TableRef, key);
				var rel = cliTable.Relationships[key].MirrorRelation(other);
				other.Relationships[pairKey] = rel;
				if (cliTable.Relationships[key].FullTextSearchIndex
					&& other.FullTextSearchIndex == null
					&& !updatingTable)
				{
					throw new CompositeTableException(S._E("Full text search cannot be enabled for the relation since child object does not contain full text search fields."));
				}

				if (tableMetasRequiringMetaSync.All(t => t.TableRef != other.TableRef))
				{
					tableMetasRequiringMetaSync.Add(other);
				}

			}
		}

		/// <summary>
		/// Copies a Rel2 definition onto the legacy relationship. A link table wins over a join
		/// condition. For a foreign key, refs on the other table get an "(other)" prefix. Example:
		/// MasterHere with local primary key RecId and foreign key Parent_RecID gives PK "RecId"
		/// and FK "(other)Parent_RecID". Otherwise PK is "(other)"+other primary key and FK stays
		/// "Parent_RecID".
		/// </summary>
		private void ApplyRel2ChangesToOldRelationship(TableMetaData table, Rel2MetaData rel2, RelationshipMetaData rel)
		{
			rel.Binding = rel2.Binding;
			rel.DesignerName = rel2.DesignerName;
			rel.Tag = rel2.R148RelTag;
			rel.HereCardinality = rel2.HereCardinality;
			rel.ThereCardinality = rel2.ThereCardinality;
			rel.HereRequired = rel2.HereRequired;
			rel.ThereRequired = rel2.ThereRequired;
			rel.UpdateFields = rel2.UpdateFields;
			rel.IncludeObjectsFromFields = rel2.IncludeObjectsFromFields;

			if (rel2.LinkTable != null)
			{
				rel.Implementation = RelationshipImplementation.LinkTable;
				rel.LinkTableName = rel2.LinkTable.LinkTableName;
			}
			else if (rel2.JoinCondition != null)
			{
				rel.Implementation = RelationshipImplementation.ForeignKey;

				if (!string.IsNullOrEmpty(rel2.JoinCondition.ForeignKeyField))
				{
					var otherTable = DataLayer.Meta.Readonly.Get<ITableMetaData>(rel2.TableRefThere, _context, _connection);

					rel.ForeignKey = new ForeignKeyFields();

					rel.ForeignKey.PKField = rel2.MasterHere ? table.PrimaryKeyFieldRef : "(other)" + otherTable.PrimaryKeyFieldRef;
					rel.ForeignKey.FKField = rel2.MasterHere ? "(other)" + rel2.JoinCondition.ForeignKeyField
												 : rel2.JoinCondition.ForeignKeyField;
					if (String.IsNullOrEmpty(rel2.JoinCondition.R148CategoryField))
					{
						rel.ForeignKey.FKCategoryField = null;
					}
					else
					{
						rel.ForeignKey.FKCategoryField = rel2.MasterHere
															 ? "(other)" + rel2.JoinCondition.R148CategoryField
															 : rel2.JoinCondition.R148CategoryField;
					}
				}

				rel.Condition = rel2.JoinCondition.Condition;
			}
		}

		/// <summary>
		/// Mirrors Rel2 changes onto the table at the other end, keyed by ThereName. A renamed
		/// ThereName first removes the old entry. Self-references edit cliTable itself, and
		/// removals delete the old mirrored name.
		/// </summary>
		private void ApplyRel2Difference(TableMetaData cliTable, IEnumerable<string> upRels, IEnumerable<string> rmRels, IEnumerable<string> newRels)
		{
			TableMetaData other;
			//find update or insert row in table Rel2
			foreach (var key in upRels)
			{
				if (cliTable.Rel2.ContainsKey(key))
				{
					var rel2 = cliTable.Rel2[key];
					if (rel2.TableRefThere == _targetTableRef)
						other = cliTable;
					else
						other = GetForEdit(rel2.TableRefThere);
					var revRel2 = _targetTableRef.MirrorRel2(rel2);

					IRel2MetaData oldRel2 = _targetTableMeta.Rel2[key];

					if (oldRel2.ThereName != rel2.ThereName)
					{
						other.Rel2.Remove(oldRel2.ThereName);
					}

					other.Rel2[rel2.ThereName] = revRel2;
				}
			}

			//find removed
			foreach (var key in rmRels)
			{
				Rel2MetaData rel2;
				if (!cliTable.Rel2.TryGetValue(key, out rel2) || (rel2.TableRefThere == _targetTableRef))
				{
					continue;
				}
				other = GetForEdit(rel2.TableRefThere);

				//remove paired rel from other table

				IRel2MetaData oldRel2 = _targetTableMeta.Rel2[key];
				other.Rel2.Remove(oldRel2.ThereName);
			}

			//find new
			foreach (var key in newRels)
			{
				var rel2 = cliTable.Rel2[key];
				other = GetForEdit(rel2.TableRefThere);

				//now changes in cliTable.Rel2 will have to be applied to other
				var revRel2 = _targetTableRef.MirrorRel2(rel2);
				other.Rel2[rel2.ThereName] = revRel2;
			}
		}

		/// <summary>
		/// Reflection copy over every public property and field of the target's runtime type. A
		/// value is copied whenever null-ness differs or Equals reports a difference, so
		/// collections are assigned by reference and shared with the client object afterwards.
		/// Returns true if anything was copied.
		/// </summary>
		private static bool ApplyPropertiesAndFields(TableMetaData targetTableMeta, TableMetaData clientTableMeta)
		{
			var type = targetTableMeta.GetType();
			var ret = false;

			foreach (var prop in type.GetProperties())
			{
				var targetValue = prop.GetValue(targetTableMeta, new object[] { });
				var clientValue = prop.GetValue(clientTableMeta, new object[] { });

				if (clientValue == null)
				{
					if (targetValue != null)
					{
						prop.SetValue(targetTableMeta, clientValue, new object[] { });
						ret = true;
					}
				}
				else
				{
					if (targetValue == null)
					{
						prop.SetValue(targetTableMeta, clientValue, new object[] { });
						ret = true;
					}
					else
					{
						if (!clientValue.Equals(targetValue))
						{
							prop.SetValue(targetTableMeta, clientValue, new object[] { });
							ret = true;
						}
					}
				}
			}

			foreach (var field in type.GetFields())
			{
				var targetValue = field.GetValue(targetTableMeta);
				var clientValue = field.GetValue(clientTableMeta);

				if (targetValue == null)
				{
					if (clientValue != null)
					{
						field.SetValue(targetTableMeta, clientValue);
						ret = true;
					}
				}
				else
				{
					if (clientValue == null)
					{
						field.SetValue(targetTableMeta, clientValue);
						ret = true;
					}
					else
					{
						if (!clientValue.Equals(targetValue))
						{
							field.SetValue(targetTableMeta, clientValue);
							ret = true;
						}
					}
				}
			}
			return ret;
		}

		#region write into database
		/// <summary>
		/// Matches only the table's own audit relationship key, "Audit_" + TableName + "#.". For
		/// example TableName Incident matches "Audit_Incident#.".
		/// </summary>
		private static bool IsAuditRelationship(string relName, IRelationshipMetaData rel, ITableMetaData tableMeta)
		{
			return relName.StartsWith("Audit_") &&
				   relName == "Audit_" + tableMeta.TableName + "#.";
		}

		/// <summary>
		/// Updates each cached definition except related tables saved separately in this batch.
		/// ToPublish is true only for the target. After each update the Rel2 set is fetched again
		/// and compared with the pre-update set, so the caches of tables on the far end of changed
		/// relationships are reset.
		/// </summary>
		private void WriteIntoMetaData(string targetTableRef,
									  Dictionary<string, TableMetaData> modifications,
									  HashSet<string> newTableRefSet,
									  HashSet<string> updateTableRefSet)
		{
			foreach (var modification in modifications.Values)
			{
				if (targetTableRef != modification.TableRef
					&& (newTableRefSet.Contains(modification.TableRef)
						|| updateTableRefSet.Contains(modification.TableRef)))
				{
					continue;
				}

				IReadOnlyDictionary<string, IRel2MetaData> oldRel2Dict = new Dictionary<string, IRel2MetaData>();

				if (modification.Rel2 != null)
				{
					oldRel2Dict = ((ITableMetaData)modification).Rel2;
				}

				((ISessionContextEx)_context).SetAdditionalData(ChangeLogger.ToPublish, modification.TableRef == targetTableRef, true);
				DataLayer.Meta.Writable.Update(modification, _context, _connection);

				var currRel2Dict = DataLayer.MetadataUtils.FetchTableRelationships(modification, _context, _connection)
					.ToDictionary(r => r.Key, r => (IRel2MetaData)r.Value);
				ClearCacheForModifiedRel2Tables(currRel2Dict, oldRel2Dict, _context, _connection);
			}
		}

		/// <summary>
		/// Collects the TableRefThere of differing Rel2 entries found in the current set and resets
		/// the read-only table metadata cache for those refs. A null current set leaves caches
		/// alone.
		/// </summary>
		private static void ClearCacheForModifiedRel2Tables(IReadOnlyDictionary<string, IRel2MetaData> currRel2Dict, IReadOnlyDictionary<string, IRel2MetaData> oldRel2Dict,
			ISessionContext sessionContext, IConnection outerConnection)
		{
			if (currRel2Dict == null)
				return;

			var affected = new HashSet<string>();
			var upRels = new List<string>();
			var rmRels = new List<string>();
			var newRels = new List<string>();
			FindRel2Difference(currRel2Dict, oldRel2Dict, upRels, rmRels, newRels);
			affected.AddRange(upRels.Where(currRel2Dict.ContainsKey).Select(r => currRel2Dict[r].TableRefThere));
			affected.AddRange(newRels.Where(currRel2Dict.ContainsKey).Select(rel2Name => currRel2Dict[rel2Name].TableRefThere));
			affected.AddRange(rmRels.Where(currRel2Dict.ContainsKey).Select(rel2Name => currRel2Dict[rel2Name].TableRefThere));

			Meta.Readonly.ResetCacheItems(typeof(TableMetaData), sessionContext, affected.ToArray(), outerConnection);
		}
		#endregion
		#region service methods

		/// <summary>
		/// Member-wise comparison over the public properties and fields of o1's runtime type using
		/// Equals. It returns false at the first difference, including one null and one non-null
		/// value.
		/// </summary>
		private static bool CompareByValue(object o1, object o2)
		{
			var type = o1.GetType();

			foreach (var prop in type.GetProperties())
			{
				var targetValue = prop.GetValue(o1, new object[] { });
				var clientValue = prop.GetValue(o2, new object[] { });

				if (targetValue == null)
				{
					if (clientValue != null)
						return false;
				}
				else
				{
					if (clientValue == null)
						return false;
					if (!targetValue.Equals(clientValue))
						return false;
				}
			}

			foreach (var field in type.GetFields())
			{
				var targetValue = field.GetValue(o1);
				var clientValue = field.GetValue(o2);

				if (targetValue == null)
				{
					if (clientValue != null)
						return false;
				}
				else
				{
					if (clientValue == null)
						return false;
					if (!targetValue.Equals(clientValue))
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the display name of the first inherited property that differs, or null. When
		/// exactly one definition is null, it returns defaultValue, so by default a missing side
		/// counts as no difference. A descriptor name that matches zero or several members, or a
		/// member that is neither field nor property, throws. Example: DisplayFieldRef Title versus
		/// Subject returns "Display".
		/// </summary>
		private static string FindDifference(ITableMetaData tableMeta1,
											ITableMetaData tableMeta2,
											IEnumerable<ValueDesc> inheritedProperties, string defaultValue = null)
		{
			if (tableMeta1 == null)
			{
				return tableMeta2 == null ? null : defaultValue;
			}
			if (tableMeta2 == null)
				return defaultValue;

			var type = tableMeta1.GetType();

			foreach (var desc in inheritedProperties)
			{
				var members = type.GetMember(desc.property);
				if (members.Length == 0)
					throw new CompositeTableException(S._E("Object {1} does not support '{0}' property", desc.property, tableMeta1.DisplayName));
				if (members.Length > 1)
					throw new CompositeTableException(S._E("More than one '{0}' property has been found in object {1}", desc.property, tableMeta1.DisplayName));

				var memberInfo = members[0];
				object value1, value2;
				if (memberInfo.MemberType == MemberTypes.Field)
				{
					var fieldInfo = (FieldInfo)memberInfo;
					value1 = fieldInfo.GetValue(tableMeta1);
					value2 = fieldInfo.GetValue(tableMeta2);
				}
				else if (memberInfo.MemberType == MemberTypes.Property)
				{
					var propInfo = (PropertyInfo)memberInfo;
					value1 = propInfo.GetValue(tableMeta1, new object[] { });
					value2 = propInfo.GetValue(tableMeta2, new object[] { });
				}
				else
				{
					throw new CompositeTableException(S._E("Problems with '{0}' property in object {1}", desc.property, tableMeta1.DisplayName));
				}

				if (value1 == null)
				{
					if (value2 != null)
						return desc.displayName;
				}
				else
				{
					if (value2 == null)
						return desc.displayName;
					if (desc.value ? !value1.Equals(value2) : !CompareByValue(value1, value2))
						return desc.displayName;
				}
			}
			return null;
		}

		/// <summary>
		/// Copies each named member from oFrom to oTo by reflection, using oFrom's type. Null
		/// arguments or an ambiguous or missing member throw.
		/// </summary>
		private static void ApplyDifference(object oTo, object oFrom, List<ValueDesc> props)
		{
			if (oTo == null || oFrom == null || props == null)
				throw new CompositeTableException(S._E("ApplyDifference failed - invalid parameters"));

			var type = oFrom.GetType();

			foreach (var desc in props)
			{
				var members = type.GetMember(desc.property);
				if (members.Length == 0)
					throw new CompositeTableException(S._E("Object does not support '{0}' property", desc.property));
				if (members.Length > 1)
					throw new CompositeTableException(S._E("More than one '{0}' property has been found", desc.property));

				var memberInfo = members[0];
				if (memberInfo.MemberType == MemberTypes.Field)
				{
					var fieldInfo = (FieldInfo)memberInfo;
					fieldInfo.SetValue(oTo, fieldInfo.GetValue(oFrom));
				}
				else if (memberInfo.MemberType == MemberTypes.Property)
				{
					var propInfo = (PropertyInfo)memberInfo;
					propInfo.SetValue(oTo, propInfo.GetValue(oFrom, new object[] { }), new object[] { });
				}
				else
				{
					throw new CompositeTableException(S._E("Problems with '{0}' property", desc.property));
				}
			}
		}
		#endregion

		/// <summary>
		/// Only a stored composite view matters here. Contracts present before but absent now
		/// (case-sensitive Except) are deleted. Indexes over fields sourced from those contract
		/// tables are dropped in the database and removed from the edited definition, first those
		/// of the stored definition and then those remaining in the edited one.
		/// </summary>
		private void ProcessDeletedContracts(TableMetaData cliTable, ITableMetaData currentTableMeta)
		{
			if (currentTableMeta.ObjectType != ObjectType.CompositeView)
			{
				return;
			}

			var deletedContracts = currentTableMeta.CompositeContracts.Except(cliTable.CompositeContracts ?? Enumerable.Empty<string>()).ToList();
			if (deletedContracts.Count > 0)
			{
				// drop indexes of the current definition referencing fields of the deleted contract tables
				foreach (var index in currentTableMeta.Indexes.Values.Where(
					i => i.Fields.Any(f => deletedContracts.Contains(currentTableMeta.Fields[f.FieldRef].SourceTableRef))))
				{
					DataLayer.DDL.DropIndex(_connection, currentTableMeta.TableName, index.IndexName);
					cliTable.Indexes.Remove(index.IndexName);
				}

				// drop remaining indexes of the edited definition referencing fields of the deleted contract tables
				foreach (var indexName in cliTable.Indexes.Values.Where(i => i.Fields.Any(f => deletedContracts.Contains(currentTableMeta.Fields[f.FieldRef].SourceTableRef))).Select(i => i.IndexName).ToList())
				{
					DataLayer.DDL.DropIndex(_connection, currentTableMeta.TableName, indexName);
					cliTable.Indexes.Remove(indexName);
				}
			}
		}

		/// <summary>
		/// Picks out Rel2 entries converted from old relationships (DesignerName set) into the
		/// legacy lists. For changed ones carrying an R148RelTag, the old relationship
		/// "TableRefThere.tag" gets the Rel2 changes and is added once to updateRelationships.
		/// </summary>
		private void UpdateLegacyRelationships(TableMetaData cliTable, List<string> updateRelationships, IEnumerable<string> upRel2s, IEnumerable<string> rmRel2s, IEnumerable<string> newRel2s,
											   List<string> upLegacyRel2s, List<string> rmLegacyRel2s, List<string> newLegacyRel2s)
		{
			foreach (var rel2Name in upRel2s)
			{
				var rel2 = cliTable.Rel2[rel2Name];
				if (rel2.DesignerName != null) //it's converted from old relationship
				{
					upLegacyRel2s.Add(rel2Name);

					if (rel2.R148RelTag == null)
					{
						continue;
					}

					string key = rel2.TableRefThere + "." + rel2.R148RelTag;
					RelationshipMetaData rel;
					if (!cliTable.Relationships.TryGetValue(key, out rel)) // may be new relaitonship in Rel2
					{
						continue;
					}
					ApplyRel2ChangesToOldRelationship(cliTable, rel2, rel);
					if (!updateRelationships.Contains(key))
					{
						updateRelationships.Add(key);
					}
				}
			}

			//find removed
			foreach (var rel2Name in rmRel2s)
			{
				if (cliTable.Rel2.ContainsKey(rel2Name) && (cliTable.Rel2[rel2Name].DesignerName != null))//converted from old relationship
				{
					rmLegacyRel2s.Add(rel2Name);
					continue;
				}
			}

			//find new
			foreach (var rel2Name in newRel2s)
			{
				if (cliTable.Rel2.ContainsKey(rel2Name) && (cliTable.Rel2[rel2Name].DesignerName != null))//converted from old relationship
				{
					newLegacyRel2s.Add(rel2Name);
					continue;
				}
			}
		}

		/// <summary>
		/// Group base only. Validated fields that are new, or whose ValidatorRef changed
		/// (case-insensitive), are written to every other group table, and removed ones are deleted
		/// there. Shared fields that differ then take the base's listed properties, so members
		/// track the base definition.
		/// </summary>
		private void SyncGroupSubtypeFieldAndValidationListProperties(TableMetaData targetTableMeta, ITableMetaData currentTableMeta)
		{
			if (!TableExtension.IsGroupBase(targetTableMeta))
			{
				return;
			}

			var removedValidatedFields = new List<string>();
			var newOrUpdatedValidatedFields = new List<KeyValuePair<string, ValidatedFieldMetaData>>();

			foreach (var validationListFieldRef in targetTableMeta.ValidatedFields)
			{
				IValidatedFieldMetaData oldValidatedFieldMetaData = currentTableMeta.ValidatedFields.ContainsKey(validationListFieldRef.Key) ? currentTableMeta.ValidatedFields[validationListFieldRef.Key] : null;
				if (oldValidatedFieldMetaData == null)
				{
					newOrUpdatedValidatedFields.Add(validationListFieldRef);
				}
				else
				{
					if (!String.Equals(oldValidatedFieldMetaData.ValidatorRef, validationListFieldRef.Value.ValidatorRef, StringComparison.OrdinalIgnoreCase))
					{
						newOrUpdatedValidatedFields.Add(validationListFieldRef);
					}
				}
			}

			removedValidatedFields.AddRange(currentTableMeta.ValidatedFields.Keys.Where(v => !targetTableMeta.ValidatedFields.Keys.Contains(v)));

			foreach (var key in _tables.Keys.Where(t => t != targetTableMeta.TableRef))
			{
				var tableMeta = GetForEdit(key);

				foreach (var validationListFieldRef in removedValidatedFields)
				{
					tableMeta.ValidatedFields.Remove(validationListFieldRef);
				}

				foreach (var validationListFieldRef in newOrUpdatedValidatedFields)
				{
					tableMeta.ValidatedFields[validationListFieldRef.Key] = validationListFieldRef.Value;
				}

				foreach (var fieldKeyValue in targetTableMeta.Fields.Where(f => tableMeta.Fields.ContainsKey(f.Key)))
				{
					var f = tableMeta.Fields[fieldKeyValue.Key];
					if (!BusinessObjectCtrl.IsEqual(f, fieldKeyValue.Value, false))
					{
						f.CommonlySearched = fieldKeyValue.Value.CommonlySearched;
						f.DataType = fieldKeyValue.Value.DataType;
						f.Description = fieldKeyValue.Value.Description;
						f.DesignerName = fieldKeyValue.Value.DesignerName;
						f.DisplayName = fieldKeyValue.Value.DisplayName;
						f.FieldName = fieldKeyValue.Value.FieldName;
						f.Format = fieldKeyValue.Value.Format;
						f.HideFromUI = fieldKeyValue.Value.HideFromUI;
						f.IsFrsOwned = fieldKeyValue.Value.IsFrsOwned;
						f.IsInternal = fieldKeyValue.Value.IsInternal;
						f.IsLocalizable = fieldKeyValue.Value.IsLocalizable;
						f.Length = fieldKeyValue.Value.Length;
						f.Link = fieldKeyValue.Value.Link;
						f.Nullable = fieldKeyValue.Value.Nullable;
						f.Scale = fieldKeyValue.Value.Scale;
						f.Stored = fieldKeyValue.Value.Stored;
						f.System = fieldKeyValue.Value.System;
						f.Unique = fieldKeyValue.Value.Unique;
						f.FieldType = fieldKeyValue.Value.FieldType;
					}
				}
			}
		}

		/// <summary>
		/// Link tables are only allowed when both ends are many. The first relationship with a
		/// ZeroOrOne end throws.
		/// </summary>
		private void ValidateRelationships1CardinalityAndImplementation(IEnumerable<RelationshipMetaData> relationships)
		{
			var oneToOneRelSetForLinkTable =
				relationships.FirstOrDefault(
					r => r.Implementation == RelationshipImplementation.LinkTable &&
						 (r.ThereCardinality == RelationshipCardinality.ZeroOrOne || r.HereCardinality == RelationshipCardinality.ZeroOrOne));

			if (oneToOneRelSetForLinkTable != null)
			{
				throw new CompositeTableException(S._E("Error in relationship {0}: Link Table may be used only in many-to-many relationships. Please change cardinality or don't use Link Table.", oneToOneRelSetForLinkTable.DesignerName));
			}
		}

		// check that the key fields of relationships exist and have matching data types
		private void ValidateRelationshipFields(TableMetaData table, KeyValuePair<string, RelationshipMetaData>[] relationships)
		{
			foreach (var rel1Pair in relationships)
			{
				var rel1Name = rel1Pair.Key;
				var rel1 = rel1Pair.Value;
				if (rel1.Implementation != RelationshipImplementation.LinkTable
					&& rel1.ForeignKey != null)
				{
					var pkField = rel1.ForeignKey.PKField;
					var fkField = rel1.ForeignKey.FKField;
					if (!string.IsNullOrEmpty(pkField) && !string.IsNullOrEmpty(fkField))
					{
						// An "(other)" prefix marks the ref that lives on the other table. Both
						// refs carrying it is an error.
						var otherF = pkField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase);
						var otherFK = fkField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase);

						if (otherF && otherFK)
						{
							throw new CompositeTableException(S._E("{0} field name unexpected in relationship {1} for table {2}.", pkField, rel1.DesignerName, table.DisplayName));
						}

						// Normalizes so field1 is on this table and field2 on the other. Example:
						// PK "(other)RecId" with FK "Parent_RecID" gives field1 Parent_RecID and
						// field2 RecId.
						var field1 = pkField;
						var field2 = fkField;
						if (otherF)
						{
							field1 = fkField;
							field2 = pkField.Substring("(other)".Length).Trim();
						}
						if (otherFK)
						{
							field2 = fkField.Substring("(other)".Length).Trim();
						}

						// The other table's ref is the relationship key up to its first dot. The
						// batch data serves as a fallback for tables not yet stored.
						var tableRef = rel1Name.Substring(0, rel1Name.IndexOf("."));
						var otherTable = DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, _context, _connection);
						if (otherTable == null)
						{
							otherTable = FindTableForSaveFromAdditionalData(_context, tableRef);
							if (otherTable == null)
							{
								throw new CompositeTableException(S._E("{0} table not found for relationship {1}.", tableRef, rel1.DesignerName));
							}
						}

						FieldMetaData fldMeta;
						table.Fields.TryGetValue(field1, out fldMeta);

						IFieldMetaData otherFldMeta;
						otherTable.Fields.TryGetValue(field2, out otherFldMeta);

						// A missing field is allowed only when it is new in this batch, and then
						// type checks are skipped because no stored type is available.
						var bothFieldsAreNew = false;
						if (fldMeta == null)
						{
							//check if field is new
							if (!FindNewFieldsFromAdditionalData(_context, table.TableRef).Contains(field1))
							{
								// For the message, the _RecID or _Category suffix is stripped.
								// Example: Owner_RecID is reported as Owner.
								if (field1.EndsWith("_RecID"))
								{
									field1 = field1.Substring(0, field1.IndexOf("_RecID", StringComparison.InvariantCulture));
								}
								else if (field1.EndsWith("_Category"))
								{
									field1 = field1.Substring(0, field1.IndexOf("_Category", StringComparison.InvariantCulture));
								}
								throw new CompositeTableException(S._E("{0} table does not have field {1} referenced in relationship {2}.",
									table.TableRef, field1, rel1.DesignerName));
							}
							else
							{
								bothFieldsAreNew = true;
							}
						}
						if (otherFldMeta == null)
						{
							//Check if field is new field
							if (!FindNewFieldsFromAdditionalData(_context, otherTable.TableRef).Contains(field2))
							{
								if (field2.EndsWith("_RecID"))
								{
									field2 = field2.Substring(0, field2.IndexOf("_RecID", StringComparison.InvariantCulture));
								}
								else if (field2.EndsWith("_Category"))
								{
									field2 = field2.Substring(0, field2.IndexOf("_Category", StringComparison.InvariantCulture));
								}
								throw new CompositeTableException(S._E("{0} table does not have field {1} referenced in relationship {2}.",
									otherTable.TableRef, field2, rel1.DesignerName));
							}
							else
							{
								bothFieldsAreNew = true;
							}
						}
						if (bothFieldsAreNew)
						{
							continue;
						}

						// Large data columns cannot be relationship keys, and both sides must
						// share the same base data type.
						if (DBDataTypeConversion.IsLargeData(fldMeta.DataType))
						{
							throw new CompositeTableException(S._E("{0} in table {1} referenced in relationship {2} is of large data type. This can not be used to define relationship.", pkField, table.TableRef, rel1.DesignerName));
						}
						if (DBDataTypeConversion.IsLargeData(otherFldMeta.DataType))
						{
							throw new CompositeTableException(S._E("{0} in table {1} referenced in relationship {2} is of large data type. This can not be used to define relationship.", fkField, otherTable.TableRef, rel1.DesignerName));
						}

						var f1Type = DBDataTypeConversion.GetBaseDataType(fldMeta.DataType);
						var f2Type = DBDataTypeConversion.GetBaseDataType(otherFldMeta.DataType);

						if (f1Type != f2Type)
						{
							throw new CompositeTableException(S._E("Relationship {0}: Data types of {1} in table {2} and {3} in table {4} does not match.", rel1.DesignerName, pkField, table.TableRef, fkField, otherTable.TableRef));
						}
					}
				}
			}
		}

		// copies the base table fields missing in the member table
		private void MergeMemberFromBase(TableMetaData baseTable, TableMetaData memberTable)
		{
			// Adds base field objects by reference. Fields the member already has are kept.
			foreach (var kvp in baseTable.Fields)
			{
				if (!memberTable.Fields.ContainsKey(kvp.Key))
				{
					memberTable.Fields.Add(kvp.Key, kvp.Value);
				}
			}
		}
		/// <summary>
		/// FRS_Client and FRS_OrgUnit default rules are added only during an MSP upgrade. Every
		/// other field is always allowed.
		/// </summary>
		private static bool FieldRuleOkForAdd(string fieldName, ISessionContext sessionContext)
		{
			if (DataLayer.Security.Authorization.MspUpgrade(sessionContext))
				return true;

			return fieldName != "FRS_Client"
				&& fieldName != "FRS_OrgUnit";
		}

		// check unique field index definition
		private void CheckIndexesForUniqueFields(TableMetaData table)
		{
			// Applies to group members only. Unique fields other than the primary key, link _RecID
			// companions and base fields each need a matching index named Field_Unique, or
			// Subtype_Field_Unique for subtypes. That index must be unique with one ascending
			// field (the _RecID column for link fields) and an IsNull condition on it. Subtypes
			// also need a type selector Equal condition. Example: subtype Hardware, field AssetTag
			// needs Hardware_AssetTag_Unique with condition value 'Hardware'.
			if (!table.IsGroupMember())
			{
				return;
			}

			// Fields having both _RecID and _Category companions are link fields, and their _RecID
			// column is what gets indexed.
			var recIdFields = table.Fields.Where(f => table.Fields.ContainsKey(f.Key + "_RecID") && table.Fields.ContainsKey(f.Key + "_Category"))
				.Select(f => f.Key + "_RecID").ToList();

			var baseTable = DataLayer.Meta.Readonly.Get<ITableMetaData>(table.GetGroupTableRef(), _context);

			foreach (var field in table.Fields.Where(f => f.Value.Unique && f.Key != table.PrimaryKeyFieldRef
				&& !recIdFields.Contains(f.Key)
					&& !baseTable.Fields.ContainsKey(f.Key)))
			{
				var indexName = String.IsNullOrEmpty(table.SubtypeName) ? field.Key + "_Unique" : table.SubtypeName + "_" + field.Key + "_Unique";
				IndexMetaData mdIndex;

				if (!table.Indexes.TryGetValue(indexName, out mdIndex))
				{
					throw new CompositeTableException(S._E("Index {0} was not found for unique field {1} in table {2}.", indexName, field.Key, table.DisplayName));
				}
				else
				{
					var fieldName = table.Fields.ContainsKey(field.Key + "_RecID") && table.Fields.ContainsKey(field.Key + "_Category")
										? field.Key + "_RecID"
										: field.Key;
					var invalidIndex = false;

					if (!mdIndex.Unique || mdIndex.Fields.Count != 1 || mdIndex.Fields[0].FieldRef != fieldName || mdIndex.Fields[0].Order != IndexFieldOrder.Ascending)
						invalidIndex = true;
					else
					{
						if (String.IsNullOrEmpty(table.SubtypeName))
						{
							if (mdIndex.Conditions.Count != 1 || mdIndex.Conditions[0].FieldRef != fieldName || mdIndex.Conditions[0].Operation != IndexConditionOperation.IsNull)
								invalidIndex = true;
						}
						else
						{
							var tsValue = "'" + table.SubtypeName + "'";
							if (mdIndex.Conditions.Count != 2 || mdIndex.Conditions[0].FieldRef != fieldName || mdIndex.Conditions[0].Operation != IndexConditionOperation.IsNull ||
								mdIndex.Conditions[1].FieldRef != table.TypeSelectorFieldRef || mdIndex.Conditions[1].Operation != IndexConditionOperation.Equal || mdIndex.Conditions[1].Value != tsValue)
								invalidIndex = true;
						}
					}

					if (invalidIndex)
						throw new CompositeTableException(S._E("Index {0} definition for field {1} in table {2} is incorrect. To reset, please turn off the Unique attribute in the field editor and then back on.", indexName, field.Key, table.DisplayName));
				}
			}
		}

		/// <summary>
		/// Strips fields of removed contracts from cliTable and adds those of added contracts. When
		/// addFieldsToTableMeta is false, added fields are only collected. Returns the fields
		/// added.
		/// </summary>
		private IEnumerable<FieldMetaData> SyncDerivedFieldsToContractChanges(TableMetaData cliTable, ITableMetaData currentTableMeta, bool addFieldsToTableMeta = true)
		{
			var newFields = new List<FieldMetaData>();
			GetContractDifference(cliTable, currentTableMeta, out var addedContractRefs, out var deletedContractRefs);

			foreach (var contractRef in deletedContractRefs)
			{
				DataLayer.CompositeObjects.CompositeContractController.RemoveContractFields(cliTable, contractRef);
			}

			foreach (var contractRef in addedContractRefs)
			{
				DataLayer.CompositeObjects.CompositeContractController.AddContractFields(cliTable, contractRef, newFields, _context, _connection, addFieldsToTableMeta);
			}

			return newFields;
		}

		/// <summary>
		/// Case-insensitive contract diff. A null contract list counts as empty. Both results are
		/// deferred queries evaluated when enumerated.
		/// </summary>
		private static void GetContractDifference(TableMetaData cliTable, ITableMetaData currentTableMeta, out IEnumerable<string> addedContractRefs, out IEnumerable<string> deletedContractRefs)
		{
			var newContracts = cliTable.CompositeContracts ?? Enumerable.Empty<string>();
			var oldContracts = currentTableMeta != null && currentTableMeta.CompositeContracts != null
				? currentTableMeta.CompositeContracts
					   : Enumerable.Empty<string>();
			addedContractRefs = newContracts.Where(nc => !oldContracts.Any(oc => oc.Equals(nc, StringComparison.OrdinalIgnoreCase)));
			deletedContractRefs = oldContracts.Where(oc => !newContracts.Any(nc => nc.Equals(oc, StringComparison.OrdinalIgnoreCase)));
		}

		/// <summary>
		/// Precedence: a subtype name makes a GroupSubtype, then a type selector makes a GroupBase,
		/// then any contract makes a CompositeView. Otherwise CompositeBaseTable and LookupExternal
		/// are kept and everything else becomes BaseTable.
		/// </summary>
		private static void SetObjectType(TableMetaData table)
		{
			if (!String.IsNullOrEmpty(table.SubtypeName))
				table.ObjectType = ObjectType.GroupSubtype;
			else if (!String.IsNullOrEmpty(table.TypeSelectorFieldRef))
				table.ObjectType = ObjectType.GroupBase;
			else if (table.CompositeContracts != null && table.CompositeContracts.Count > 0)
				table.ObjectType = ObjectType.CompositeView;
			else if (table.ObjectType != ObjectType.CompositeBaseTable && table.ObjectType != ObjectType.LookupExternal)
				table.ObjectType = ObjectType.BaseTable;
		}

		/// <summary>
		/// With contracts, an object without a composite base, or whose physical table differs from
		/// it, gets a base name. The existing physical table is renamed to that name and the object
		/// becomes a CompositeView (SimpleToCompositeView). A changed contract set drops the view,
		/// and existing objects have contract data populated and depopulated.
		/// </summary>
		private void UpdateCompositeObjectTableSchema(TableMetaData cliTable, ITableMetaData oldTable, ISessionContext context, IConnection connection, out ObjectTypeChangeType objectTypeChangeType, bool isNewlyCreatedObject = false)
		{
			objectTypeChangeType = ObjectTypeChangeType.None;
			if (cliTable.CompositeContracts != null && cliTable.CompositeContracts.Count > 0)
			{
				var structure = GetCompositeObjectSchema(cliTable.TableName, connection);
				if ((String.IsNullOrEmpty(cliTable.CompositeBase)) || (structure.TableName != null && structure.TableName != cliTable.CompositeBase))
				{
					cliTable.CompositeType = cliTable.TableName;
					cliTable.CompositeBase = DataLayer.CompositeObjects.CompositeContractController.CreateCompositeBaseTableName(cliTable);

					if (!isNewlyCreatedObject)
						DataLayer.DDL.RenameTable(connection, structure.TableName ?? cliTable.TableName, cliTable.CompositeBase);

					cliTable.ObjectType = ObjectType.CompositeView;
					objectTypeChangeType = ObjectTypeChangeType.SimpleToCompositeView;
				}

				if (oldTable != null && oldTable.CompositeContracts != null)
				{
					if (oldTable.CompositeContracts.Count != cliTable.CompositeContracts.Count
						|| oldTable.CompositeContracts.Where(r => cliTable.CompositeContracts.Contains(r) == false).Any())
					{
						DataLayer.CompositeObjects.CompositeContractController.DropCompositeView(connection, cliTable.TableName);
					}
				}

				if (!isNewlyCreatedObject)
				{
					DataLayer.CompositeObjects.CompositeContractController.PopulateContractData(cliTable, oldTable, context, connection);
					DataLayer.CompositeObjects.CompositeContractController.DepopulateContractData(cliTable, oldTable, context, connection);
				}
			}
			else
			{
				// no contracts left: convert the composite object back to a simple table
				if (!isNewlyCreatedObject && (!String.IsNullOrEmpty(cliTable.CompositeBase) || _sourceInfo.Source != ChangeLogger.AdminUi && !String.IsNullOrEmpty(oldTable.CompositeBase)))
				{
					var structure = GetCompositeObjectSchema(cliTable.TableName, connection);
					if (structure.ViewName == cliTable.TableName)
					{
						DataLayer.CompositeObjects.CompositeContractController.DropCompositeView(connection, cliTable.TableName);
					}

					DataLayer.DDL.RenameTable(connection, !String.IsNullOrEmpty(cliTable.CompositeBase) ? cliTable.CompositeBase : oldTable.CompositeBase, cliTable.TableName);
					cliTable.CompositeBase = null;
					cliTable.CompositeType = null;
					cliTable.ObjectType = ObjectType.BaseTable;
					objectTypeChangeType = ObjectTypeChangeType.CompositeViewToSimple;
					DataLayer.CompositeObjects.CompositeContractController.DepopulateContractData(cliTable, oldTable, context, connection);

				}
			}
		}

		/// <summary>
		/// A schema entry whose TypeDescription starts with "V" is recorded as the view, and
		/// anything else as the table. A separately existing composite base table then overrides
		/// TableName.
		/// </summary>
		private static CompositeSchemaObjects GetCompositeObjectSchema(string compositeObjectName, IConnection connection)
		{
			var tableSchema = DataLayer.SchemaQuery.GetTableSchema(connection, compositeObjectName, null, true);
			var result = new CompositeSchemaObjects();
			if (tableSchema != null)
			{
				if (tableSchema.TypeDescription.StartsWith("V"))
				{
					result.ViewName = tableSchema.name;
				}
				else
				{
					result.TableName = tableSchema.name;
				}
			}

			// get composite table
			string compositeTableName = DataLayer.CompositeObjects.CompositeContractController.CreateCompositeBaseTableName(compositeObjectName);
			tableSchema = DataLayer.SchemaQuery.GetTableSchema(connection, compositeTableName, null, true);
			if (tableSchema != null)
			{
				result.TableName = tableSchema.name;
			}
			return result;
		}

		private static void CheckFrsOwnedFields(ITableMetaData cliTable, ISessionContext sessionContext, IConnection connection)
		{
			// administrators are not restricted
			var isAdministrator = (sessionContext.SessionPerks() & SessionPerks.Administrator) > 0;
			if (isAdministrator)
				return;

			var deletedFieldRefs = MetadataUtils.GetDeletedFrsOwnedFields(cliTable, sessionContext, connection);
			if (deletedFieldRefs.Any())
			{
				throw new CompositeTableException(S._E("Following fields in table {1} are application critical, and cannot be deleted: {0}. Please close and reopen the object.", string.Join(",", deletedFieldRefs), cliTable.DisplayName));
			}
		}

		/// <summary>
		/// Adds the ForeignKey flag, keeping existing flags, to every given field (all table fields
		/// by default) listed in ValidatedFields. Running it twice changes nothing.
		/// </summary>
		private static void EnsureFieldTypesAreSet(TableMetaData tableMeta, IEnumerable<FieldMetaData> fields = null)
		{
			var fieldsToValidate = fields ?? tableMeta.Fields.Values;
			foreach (var field in fieldsToValidate)
			{
				var currentFieldType = field.FieldType;
				if (tableMeta.ValidatedFields.TryGetValue(field.FieldName, out var validatedFieldMeta))
				{
					field.FieldType = currentFieldType | FieldType.ForeignKey;
				}
			}
		}

		/// <summary>
		/// Returns the refs of the business objects supplied for saving in the session's additional data
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static HashSet<string> FindInsertingTableRefInAdditionalData(ISessionContext context)
		{
			// Returns a new set built from the batch dictionary's keys, so callers may modify it.
			// Every miss gives an empty set.
			if (!(context is ISessionContextEx c))
			{
				return new HashSet<string>();
			}

			var additionalData = c.AdditionalData();
			if (additionalData == null)
			{
				return new HashSet<string>();
			}

			if (!additionalData.TryGetValue("BusinessObjects", out var businessObjectsDictObj))
			{
				return new HashSet<string>();
			}

			return new HashSet<string>(((Dictionary<string, TableMetaData>)businessObjectsDictObj).Keys);
		}

		/// <summary>
		/// True as soon as one field localizable in the stored definition is still localizable in
		/// the client but maps to a different database column. That result turns on
		/// ForceLocalizedSync in ApplyChanges.
		/// </summary>
		private static bool CheckIfAnyLocalizedFieldDataTypeChanged(ITableMetaData cliTable, ISessionContext sessionContext)
		{
			if (cliTable == null)
			{
				throw new ArgumentNullException(nameof(cliTable));
			}

			var anyFieldChanged = false;
			var fieldsWithLocalizationEnabled = DataLayer.Meta.Readonly.Get<ITableMetaData>(cliTable.TableRef, sessionContext).Fields.Values.Where(f => f.IsLocalizable);
			foreach (var localizedCurrentFieldMetaData in fieldsWithLocalizationEnabled)
			{
				if (cliTable.Fields.TryGetValue(localizedCurrentFieldMetaData.FieldName, out var newLocalizedFieldMetaData))
				{
					if (newLocalizedFieldMetaData.IsLocalizable)
					{
						var oldDb = DBDataTypeMetaData.FieldMetaDataToDBColumn(localizedCurrentFieldMetaData);
						var newDb = DBDataTypeMetaData.FieldMetaDataToDBColumn(newLocalizedFieldMetaData);

						if (!oldDb.IsEqual(newDb))
						{
							anyFieldChanged = true;
							break;
						}
					}
				}
			}
			return anyFieldChanged;
		}

		/// <summary>
		/// Looks up a validation list definition supplied in the session's
		/// "ValidationListDefinitions" batch data. Every miss returns null.
		/// </summary>
		public static IValidationListDefinition FindValidationListDefinitionFromAdditionalData(ISessionContext context, string validatorRef)
		{
			if (!(context is ISessionContextEx ctx))
			{
				return null;
			}

			var additionalData = ctx.AdditionalData();
			if (additionalData == null)
			{
				return null;
			}

			if (!additionalData.TryGetValue("ValidationListDefinitions", out var validationListDefObj))
			{
				return null;
			}

			if (((Dictionary<string, ValidationListDefinition>)validationListDefObj).TryGetValue(validatorRef, out var validationListDef))
			{
				return validationListDef;
			}

			return null;
		}

		#endregion
	}
}
