/*
 * Builds business object definitions from table metadata, or from the live SQL schema when a table
 * has no metadata, and reads data rows through DataLayer.DataAccess. Each definition holds the
 * table name, key, field types, unique fields and audit columns.
 * GetMasterBusinessObjectDefinitions decides which tables to include from the data flags and a
 * read-versus-design mode. It adds a few synthetic definitions and, when reading, fills filter
 * lists on the link and attachment definitions. GetAll calls it in read mode and then fetches rows
 * for every definition over one shared connection. When InMemoryValidator is set, DDL tracking
 * wraps the metadata reads, and its state passes in and out through ValidatorSqlSchemaState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using static DataLayer.Meta;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using SaaS.Shared.Collections.Extensions;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Staging;
using ServiceManager.Logging;

namespace SaaS.WebUI.MetadataServices
{
    public class DataAccess : IMetadataAccess
    {
        internal readonly ISessionContext _sessionContext;
       

        /// <summary>
        /// Data flags steer which tables are included. The code recognises "DataOnly", "DataOnly"
        /// followed by a number, "MasterDataOnly", and table refs ending in '#'.
        /// </summary>
        private HashSet<string> _dataFlags = new HashSet<string>();
        private LogAccess logAccess = new LogAccess();

        /// <summary>
        /// Threshold state from a "DataOnly&lt;n&gt;" flag is pushed into this instance, so it
        /// carries over to every later row read through it.
        /// </summary>
        private DataLayer.DataAccess _dataAccess;

        /// <summary>
        /// When true, every master definition build is wrapped in DdlController tracking on its
        /// connection.
        /// </summary>
        public bool InMemoryValidator { get; set; }
        /// <summary>
        /// Opaque tracking state. It is passed to BeginTracking and replaced by the EndTracking
        /// result, so consecutive calls continue from the previous state.
        /// </summary>
        public object ValidatorSqlSchemaState { get; set; }

        public DataAccess(ISessionContext sessionContext)
            : this(sessionContext, new HashSet<string>())
        {
        }

        /// <summary>
        /// The given set is stored by reference, not copied. Later changes the caller makes to it
        /// are seen here, but GetMasterBusinessObjectDefinitions only changes its own copy.
        /// </summary>
        public DataAccess(ISessionContext sessionContext, HashSet<string> dataFlags)
        {
            _sessionContext = sessionContext;
            _dataFlags = dataFlags;

            _dataAccess = new DataLayer.DataAccess();
        }


        /// <summary>
        /// Replaces the flag set used by later definition builds. The reference is kept as given.
        /// </summary>
        internal void SetDataFlags(HashSet<string> dataFlags)
        {
            _dataFlags = dataFlags;
        }

        public Option<XElement> Get(MetadataType metadataType, string id)
        {
            return null;
        }

        public IEnumerable<Option<XElement>> GetByTableRef(string tableRef)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The public form uses design mode (forReadingData false). That mode adds pure validation
        /// objects and the report definition, and skips the link and attachment filters.
        /// </summary>
        public Dictionary<string, BusinessObjectDefinition> GetMasterBusinessObjectDefinitions()
        {
            return GetMasterBusinessObjectDefinitions(false);
        }

        /// <summary>
        /// Retrieve the Metadata for the master data - these are the "Standard" objects 
        /// (Global business object including system BO) that are shipped with the product 
        /// and should not be modified.
        /// DataOnly sets of BOs can be returned as well when the flags are set.
        /// </summary>
        private Dictionary<string, BusinessObjectDefinition> GetMasterBusinessObjectDefinitions(bool forReadingData)
        {
            // The "+" and "-" prefixes mark entry and exit in the log. The data-only path logs its
            // own exit before returning early.
            logAccess.LogInfo("Metadata", SubSystemID.MetadataServices, LoggingContext.FromSessionContext(_sessionContext),
                                   "+DataAccess::GetMasterBusinessObjectDefinitions");

            Dictionary<string, BusinessObjectDefinition> retVal = new Dictionary<string, BusinessObjectDefinition>();

            HashSet<ITableMetaData> bos4Data = new HashSet<ITableMetaData>();
            HashSet<string> boTableRefs = new HashSet<string>();

            // A local copy shadows the field, so the removals below never change the flags held by
            // this instance.
            HashSet<string> _dataFlags = new HashSet<string>(this._dataFlags);
            bool forDataOnly = _dataFlags.Contains("DataOnly");
            _dataFlags.Remove("DataOnly");
            _dataFlags.Remove("MasterDataOnly");

            //Check if DataOnly has a threashold
            foreach (string internalFlag in _dataFlags)
            {
                // Because the exact "DataOnly" flag was removed above, only suffixed flags reach
                // past this check. For example, "DataOnly500" sets a threshold of 500, and a
                // suffix that is not an integer makes int.Parse throw.
                if (!internalFlag.StartsWith("DataOnly"))
                {
                    continue;
                }

                // Every path after this removal leaves the loop, so the set is never enumerated
                // again after it changes.
                _dataFlags.Remove(internalFlag);
                string dataOnlyThreshold = internalFlag.Replace("DataOnly", "");
                if (string.IsNullOrEmpty(dataOnlyThreshold))
                {
                    break;
                }

                int threshold = int.Parse(dataOnlyThreshold);
                _dataAccess.SetThreashold(threshold);

                break;
            }

            // This is checked after the DataOnly flags are stripped. Later, it decides whether the
            // report definition is added in read mode.
            bool reportTableInFlag = _dataFlags.Contains("Bradalin_def_reports#");
            using (var sqlConnection = new Connection(_sessionContext))
            {
                if (InMemoryValidator)
                {
                    // Tracking must start before any metadata query on this connection. The
                    // finally block ends it even when a query throws or the data-only path returns
                    // early.
                    DdlController.BeginTracking(sqlConnection, ValidatorSqlSchemaState);
                }

                try
                {
                    var allBosSource = Readonly.GetAll<ITableMetaData>(_sessionContext, sqlConnection);
                    // These are all table refs known to metadata. Flags outside this set are
                    // treated as plain SQL tables and built from their schema.
                    HashSet<string> allKeys = new HashSet<string>(allBosSource.Select(r => r.TableRef));

                    //read all support locales
                    List<string> cultures = LocalizationController.GetSupportedLanguagePackIds(sqlConnection, _sessionContext.ApplicationID());


                    // In data-only mode, only tables whose TableRef exactly matches a flag are
                    // built from metadata. Flags with no metadata are built from the schema, and
                    // nothing synthetic is added.
                    if (forDataOnly)
                    {
                        IEnumerable<ITableMetaData> dataOnlyBos =
                        allBosSource.Where(o => _dataFlags.Contains(o.TableRef));

                        bos4Data.AddRange(dataOnlyBos);

                        foreach (ITableMetaData bo in bos4Data)
                        {
                            BusinessObjectDefinition boDef = GetBusinessObjectDefinition(bo, cultures);
                            if (boDef != null)
                            {
                                retVal[boDef.DesignerName] = boDef;
                            }
                        }

                        foreach (string cf in _dataFlags)
                        {
                            if (allKeys.Contains(cf))
                            {
                                continue;
                            }

                            //for tables with no metadata, generate BOdef with the sql table schema

                            BusinessObjectDefinition boDef = GetBusinessObjectDefinition(cf, sqlConnection);
                            // A null result means no table schema was found for that flag, so the
                            // flag is skipped silently.
                            if (boDef != null)
                            {
                                retVal[boDef.DesignerName] = boDef;
                            }
                        }

                        logAccess.LogInfo("Metadata", SubSystemID.MetadataServices, LoggingContext.FromSessionContext(_sessionContext),
                               "-DataAccess::GetMasterBusinessObjectDefinitions forDataOnly");

                        return retVal;
                    }

                    var tableRefsForVaList = new HashSet<string>();

                    // These refs are used two ways below. Objects outside them that are not
                    // Bradalin-owned are excluded from the data set, while in design mode the refs
                    // themselves select Bradalin-owned objects.
                    IEnumerable<string> notForDataTableRefs = DefinitionsUpdateManager.PureValidationTableRefs(_sessionContext);
                    tableRefsForVaList.AddRange(notForDataTableRefs);

                    // The object must not be Bradalin-owned, pure-validation or system, must be
                    // listed above, and must not be one of the change-log objects excluded by
                    // ChangeLogHelper.
                    IEnumerable<ITableMetaData> nonBradalinOwnedBos =
                        allBosSource.Where(o => !o.IsBradalinOwned && !o.PureValidationObject && !o.System
                                      && tableRefsForVaList.Contains(o.TableRef)
                                      && !ChangeLogHelper.ExcludeChangeLogObjects.Contains(o.TableRef));
                    bos4Data.AddRange(nonBradalinOwnedBos);

                    if (!forReadingData)
                    {
                        //pure vaidation objects should be added too, for ad-hoc query
                        IEnumerable<ITableMetaData> validationOnlyBos = allBosSource.Where(o => o.PureValidationObject);
                        bos4Data.AddRange(validationOnlyBos);
                    }

                    // This query is lazy, so it runs only when AddRange enumerates it in design
                    // mode, after tableRefsForVaList is already filled.
                    IEnumerable<string> bradalinOwnedNotForValidation = allBosSource
                        .Where(o => (o.IsBradalinOwned && !o.PureValidationObject && !o.System
                                     && !tableRefsForVaList.Contains(o.TableRef)))
                        .Select(o => o.TableRef);

                    var bradalinOwnedBos = new HashSet<string>();
                    if (!forReadingData)
                    {
                        bradalinOwnedBos.AddRange(bradalinOwnedNotForValidation);
                        bradalinOwnedBos.AddRange(tableRefsForVaList);
                    }

                    var addedDataflagBos = new List<string>();

                    //add other BOs
                    foreach (string bo in _dataFlags)
                    {
                        // Only flags containing '#' count as table refs, and this applies in both
                        // modes. Those unknown to metadata are kept for a schema-based build after
                        // the synthetic definitions.
                        if (bo.Contains("#"))
                        {
                            bradalinOwnedBos.Add(bo);
                            if (!allKeys.Contains(bo))
                            {
                                addedDataflagBos.Add(bo);
                            }
                            continue;
                        }

                        logAccess.LogWarn("Metadata", SubSystemID.MetadataServices, LoggingContext.FromSessionContext(_sessionContext),
                                   "DataAccess::GetMasterBusinessObjectDefinitions: data flag " + bo +
                                   " is not a valid business objects");
                    }

                    // bos4Data is a set, so an object selected both here and by an earlier filter
                    // is held once, by its equality.
                    IEnumerable<ITableMetaData> bos = allBosSource.Where(o => bradalinOwnedBos.Contains(o.TableRef));
                    bos4Data.AddRange(bos);

                    //add the attachment bo, this is a trick to let system BO data to be retrived.
                    ITableMetaData attachmentBo = allBosSource.Where(o => o.TableName == "Attachment").First();

                    //should not include in data only mode
                    if (forReadingData)
                    {
                        // boTableRefs is filled only in read mode, because it is used only by
                        // WalkFusionLinkFilter, which runs only in read mode.
                        boTableRefs.AddRange(tableRefsForVaList);
                        boTableRefs.AddRange(from o in bos4Data select o.TableRef);
                    }

                    //used for master data filter, it should include all BOs.
                    bool sawMyUserTableData = false;
                    // This maps TableRef to DesignerName, so the attachment filter can turn
                    // relationship targets into designer names.
                    Dictionary<string, string> boTablesForMasterFilter = new Dictionary<string, string>();
                    string userTableRefPrefix = IdentityStore.GetCurrentUserTableRefByLoginId(_sessionContext.LoginID(), sqlConnection);

                    foreach (ITableMetaData bo in bos4Data)
                    {
                        // Dictionary.Add throws ArgumentException if two selected objects share a
                        // TableRef.
                        boTablesForMasterFilter.Add(bo.TableRef, bo.DesignerName);

                        // Any selected table whose ref starts with the current user's table-ref
                        // prefix causes the role assignment definition to be added below.
                        if (bo.TableRef.StartsWith(userTableRefPrefix))
                        {
                            sawMyUserTableData = true;
                        }

                        BusinessObjectDefinition boDef = GetBusinessObjectDefinition(bo, cultures);
                        if (boDef != null)
                        {
                            // Results are keyed by DesignerName, so a later definition with the
                            // same designer name replaces an earlier one.
                            retVal[boDef.DesignerName] = boDef;
                        }
                    }

                    if (sawMyUserTableData)
                    {
                        retVal["Bradalin_def_role_assignment"] = new BusinessObjectDefinition("Bradalin_def_role_assignment");
                    }

                    // FusionLink is added in both modes. Its filter values are filled only in read
                    // mode.
                    BusinessObjectDefinition fusionLinkBoDef = new BusinessObjectDefinition("FusionLink");
                    retVal[fusionLinkBoDef.DesignerName] = fusionLinkBoDef;

                    //synthetic BO for filter
                    //add attachment BO def
                    BusinessObjectDefinition attachmentBoDef = GetBusinessObjectDefinition(attachmentBo, cultures);
                    // The attachment definition starts with an empty "ParentLink_Category" filter
                    // list. In read mode, WalkAttachmentFilter adds the designer names of the
                    // selected BOs to that list.
                    attachmentBoDef.HasFilter = true;
                    attachmentBoDef.Filters = new KeyValuePair<string, List<string>>("ParentLink_Category", new List<string>());
                    retVal[attachmentBoDef.DesignerName] = attachmentBoDef;

                    // In read mode, both filter walks use the final bos4Data, so they must run
                    // after every selection step above.
                    if (forReadingData)
                    {
                        //filter FusionLink - only include object link
                        WalkFusionLinkFilter(fusionLinkBoDef, bos4Data, boTableRefs);
                        //filter Attachment - only include attachments for BOs downloaded.
                        WalkAttachmentFilter(attachmentBoDef, attachmentBo, boTablesForMasterFilter);
                    }

                    BusinessObjectDefinition fusionAttachmentBoDef = new BusinessObjectDefinition("FusionAttachments");
                    retVal[fusionAttachmentBoDef.DesignerName] = fusionAttachmentBoDef;

                    BusinessObjectDefinition imageBoDef = new BusinessObjectDefinition("Bradalin_def_images");
                    retVal[imageBoDef.DesignerName] = imageBoDef;

                    // The report definition is always added in design mode, but in read mode only
                    // when the "Bradalin_def_reports#" flag was given.
                    if (reportTableInFlag || !forReadingData)
                    {
                        BusinessObjectDefinition reportBoDef = new BusinessObjectDefinition("Bradalin_def_reports");
                        retVal[reportBoDef.DesignerName] = reportBoDef;
                    }

                    //walk data flags for those tables can not find from metadata directly
                    addedDataflagBos.Remove("Bradalin_def_role_assignment#");
                    addedDataflagBos.Remove("FusionLink#");
                    addedDataflagBos.Remove("FusionAttachments#");
                    addedDataflagBos.Remove("Bradalin_def_images#");
                    addedDataflagBos.Remove("Bradalin_def_reports#");

                    foreach (string cf in addedDataflagBos)
                    {
                        BusinessObjectDefinition boDef = GetBusinessObjectDefinition(cf, sqlConnection);
                        if (boDef != null)
                        {
                            retVal[boDef.DesignerName] = boDef;
                        }
                    }
                }
                catch
                {
                    // The exception is rethrown unchanged. Its only effect is that the finally
                    // block runs first.
                    throw;
                }
                finally
                {
                    if (InMemoryValidator)
                    {
                        // The passed false is only forwarded to EndTracking here. Its returned
                        // state replaces the stored one for the next call.
                        ValidatorSqlSchemaState = DdlController.EndTracking(sqlConnection, false);
                    }
                }
            }

            logAccess.LogInfo("Metadata", SubSystemID.MetadataServices, LoggingContext.FromSessionContext(_sessionContext),
                                   "-DataAccess::GetMasterBusinessObjectDefinitions");

            return retVal;
        }

        /// <summary>
        /// Computes the table ref for dynamic tables with SubTypes 
        /// </summary>
        public string ComputeTableRef(FormActionParams formActionParams, string recId, string tableRef)
        {
            // For a group-base table, a record's type selector value is appended to the ref. For
            // example, "Asset" with a value of "Vehicle" becomes "AssetVehicle".
            ITableMetaData table = Readonly.Get<ITableMetaData>(tableRef, _sessionContext);
            if (!TableExtension.IsGroupBase(table))
            {
                // A table that is not a group base always keeps its ref as given.
                return tableRef;
            }

            string typeField = table.TypeSelectorFieldRef;
            DataObject dataObject;
            // If the record is missing from the client data, or its type value is null, the base
            // ref is returned unchanged.
            if (formActionParams.clientData.Objects.TryGetValue(recId, out dataObject))
            {
                object typeValue;
                dataObject.Values.TryGetValue(typeField, out typeValue);
                if (typeValue != null)
                {
                    tableRef = tableRef + (typeValue != null ? typeValue.ToString() : null);
                }
            }
            return tableRef;
        }

        /// <summary>
        /// Provides BusinessObjectDefinition for the specified table reference, using the metadata when present
        /// and the database schema otherwise.
        /// </summary>
        public BusinessObjectDefinition GetBusinessObjectDefinition(string tableRef)
        {
            // Metadata is preferred. The schema path opens its own connection only when no
            // metadata entry exists, and that connection is disposed before returning.
            ITableMetaData table = Readonly.Get<ITableMetaData>(tableRef, _sessionContext);
            if (table == null)
            {
                using (Connection sqlConnection = new Connection(_sessionContext))
                {
                    return GetBusinessObjectDefinition(tableRef, sqlConnection);
                }
            }

            // This uses the connectionless overload of GetSupportedLanguagePackIds, so localizable
            // fields still get one column per supported culture.
            return GetBusinessObjectDefinition(table, LocalizationController.GetSupportedLanguagePackIds(_sessionContext));
        }

        /// <summary>
        /// Provides BusinessObjectDefinition for the specified table reference using the database schema.
        /// </summary>
        /// <param name="nbo">table reference i.e. use Bradalin_Object_lookup# for Bradalin_Object_LookUp</param>
        private BusinessObjectDefinition GetBusinessObjectDefinition(string nbo, IConnection connection)
        {
            // Trailing '#' characters mark a raw table ref. For example, "Orders#" gives the SQL
            // table name "Orders", which is also used as the designer name.
            string tableName = nbo.TrimEnd(new char[] { '#' });

            SchemaTableInfo table = SchemaQuery.GetTableSchema(connection, tableName, null, true);

            if (table == null)
            {
                return null;
            }

            ColumnConstraint primaryKey = table.primaryKeyConstraint;
            List<ColumnConstraint> uniqueKeys = table.uniqueConstraints;
            List<string> primaryKeyCols = new List<string>();

            Dictionary<string, SchemaColumnInfo> columns = table.columns;

            // The key is chosen in this order: the primary key constraint, then the first unique
            // constraint, then the first column. A table with no constraints and no columns makes
            // First() throw.
            if (primaryKey != null)
            {
                primaryKeyCols = primaryKey.columns;
            }
            else if (!uniqueKeys.IsNullOrEmpty())
            {
                primaryKeyCols = uniqueKeys.First().columns;
            }
            else
            {
                primaryKeyCols.Add(columns.Values.First().name);
            }

            HashSet<string> uniques = new HashSet<string>();
            List<KeyValuePair<string, DBDataType>> primaryKeyTypes = new List<KeyValuePair<string, DBDataType>>();

            Dictionary<string, DBDataType> fields = new Dictionary<string, DBDataType>();

            string pkName = "";
            DBDataType pkType = DBDataType.Text;

            string lastModDateTimeName = "";
            string lastModByName = "";

            foreach (SchemaColumnInfo column in columns.Values)
            {
                // Length falls back to precision, then to 0, when the type mapper needs a size.
                // For example, a decimal with no length but precision 18 maps with 18.
                int length = column.length ?? column.precision ?? 0;
                DBDataType fieldDataType = DBDataTypeMetaData.SqlTypeToDBDataType(column.sqlType, length);

                // Every column becomes a field, including key and audit columns. uniques is left
                // empty on this path.
                fields.Add(column.name, fieldDataType);

                if (primaryKeyCols.Contains(column.name))
                {
                    primaryKeyTypes.Add(new KeyValuePair<string, DBDataType>(column.name, fieldDataType));

                    // Only the first key column met in dictionary order becomes PkField. All key
                    // columns, in that same order, go into primaryKeyTypes.
                    if (pkName.IsNullOrEmpty())
                    {
                        pkName = column.name;
                        pkType = fieldDataType;
                    }
                }

                // Either of two common column names is accepted for each audit field. If both are
                // present, the one met last wins.
                if (column.name == "LastModDateTime" || column.name == "LastModified")
                {
                    lastModDateTimeName = column.name;
                }
                else if (column.name == "LastModBy" || column.name == "ModifiedBy")
                {
                    lastModByName = column.name;
                }
            }

            return new BusinessObjectDefinition
                   {
                       TableName = tableName,
                       DesignerName = tableName,
                       TableRef = nbo,
                       PkField = pkName,
                       PkType = pkType,
                       PrimaryKey = primaryKeyTypes,
                       FieldNameTypes = fields,
                       Uniques = uniques,
                       TypeSelector = "",
                       SubTypeName = "",
                       SubType = false,
                       LastModDateTimeName = lastModDateTimeName,
                       LastModByName = lastModByName
                   };
        }

        private BusinessObjectDefinition GetBusinessObjectDefinition(ITableMetaData bo, List<string> cultures)
        {
            string subTypeName = bo.SubtypeName;

            string typeSelector = bo.TypeSelectorFieldRef;
            bool subType = false;
            //server side check for misconfigured BO
            if (!typeSelector.IsNullOrEmpty())
            {
                // A type selector with no subtype name counts as misconfigured, and null is
                // returned. Callers skip a null result when adding to their results.
                if (subTypeName.IsNullOrEmpty())
                {
                    return null;
                }

                subType = true;
            }

            string pkName = bo.PrimaryKeyFieldRef;
            // If the primary key field is not stored, is linked, or is absent, pkType stays None.
            DBDataType pkType = DBDataType.None;



            HashSet<string> uniques = new HashSet<string>();
            Dictionary<string, DBDataType> fields = new Dictionary<string, DBDataType>();

            string lastModDateTimeName = "";
            string lastModByName = "";

            foreach (string fieldRef in bo.Fields.Keys)
            {
                IFieldMetaData field = bo.Fields[fieldRef];

                // Fields that are not stored, or that are links, get no column and cannot become
                // the key or a unique field.
                if (!field.Stored || field.Link != null)
                {
                    continue;
                }

                fields.Add(fieldRef, field.DataType);

                // A localizable field also gets one extra entry per culture, named by
                // LocalizationController, all with the base field's data type.
                if (field.IsLocalizable)
                {
                    IEnumerable<string> colNames = LocalizationController.GetLocalizedColumnNames(field.FieldName, cultures);
                    fields.AddRange(colNames.Select(c => new KeyValuePair<string, DBDataType>(c, field.DataType)));
                }

                if (fieldRef == pkName)
                {
                    pkType = field.DataType;
                }
                else if (field.Unique)
                {
                    // The key field is kept out of uniques by this else branch. The Remove below
                    // also guarantees that after the loop.
                    uniques.Add(fieldRef);
                }

                if (fieldRef == "LastModDateTime" || fieldRef == "LastModified")
                {
                    lastModDateTimeName = fieldRef;
                }
                else if (fieldRef == "LastModBy" || fieldRef == "ModifiedBy")
                {
                    lastModByName = fieldRef;
                }
            }

            uniques.Remove(pkName);

            // Metadata definitions always have a single-column primary key, even when pkType is
            // None.
            List<KeyValuePair<string, DBDataType>> primaryKeyTypes = new List<KeyValuePair<string, DBDataType>> { new KeyValuePair<string, DBDataType>(pkName, pkType) };

            return new BusinessObjectDefinition
                   {
                       TableName = bo.TableName,
                       DesignerName = bo.DesignerName,
                       TableRef = bo.TableRef,
                       PkField = pkName,
                       PkType = pkType,
                       PrimaryKey = primaryKeyTypes,
                       FieldNameTypes = fields,
                       Uniques = uniques,
                       TypeSelector = typeSelector,
                       SubTypeName = subTypeName,
                       SubType = subType,
                       LastModDateTimeName = lastModDateTimeName,
                       LastModByName = lastModByName
                   };
        }

        /// <summary>
        /// Read mode only. For each selected table, a one-to-one relationship to another selected
        /// BO adds that relationship's designer name to the FusionLink filter.
        /// </summary>
        private static void WalkFusionLinkFilter(BusinessObjectDefinition fusionLinkBoDef, IEnumerable<ITableMetaData> bos4Data,
                                                 HashSet<string> boSet)
        {
            List<string> filterValues = fusionLinkBoDef.Filters.Value;
            foreach (ITableMetaData table in bos4Data)
            {
                //filter on attachemnts including BRADALIN_Attachments and Bradalin_LogicalContainer_Attachable_Attachment.
                //only add one-one filter link
                var relationships = table.Relationships;
                if (relationships == null)
                {
                    continue;
                }

                foreach (string linkTarget in relationships.Keys)
                {
                    IRelationshipMetaData rda = relationships[linkTarget];

                    // Only relationships implemented as a field, with no link table, are kept.
                    // Relationships that go through a link table are skipped.
                    if (rda.Implementation != RelationshipImplementation.Field ||
                        !string.IsNullOrEmpty(rda.LinkTableName))
                    {
                        continue;
                    }
                    string retVal = linkTarget;
                    // The target's table part is the text before the first '.'. For example,
                    // "Customer.Orders" gives "Customer". A key with no dot, or one starting with
                    // '.', is used whole.
                    int i = linkTarget.IndexOf(".", System.StringComparison.InvariantCulture);
                    if (i > 0)
                    {
                        retVal = linkTarget.Substring(0, i);
                    }

                    // boSet holds the table refs of selected BOs plus the validation refs, so
                    // links to any other table are left out of the filter.
                    if (boSet.Contains(retVal))
                    {
                        filterValues.Add(rda.DesignerName);
                    }
                }
            }
        }

        /// <summary>
        /// For each attachment relationship whose target table is a selected BO, that BO's designer
        /// name is added to the attachment definition's filter list.
        /// </summary>
        private static void WalkAttachmentFilter(BusinessObjectDefinition attachmentBoDef,
                                                 ITableMetaData attachmentBo, Dictionary<string, string> boSet)
        {
            var relationships = attachmentBo.Relationships;
            if (relationships == null)
            {
                return;
            }

            List<string> filterValues = attachmentBoDef.Filters.Value;

            foreach (string linkTarget in relationships.Keys)
            {
                string tableName = linkTarget;
                int i = linkTarget.IndexOf(".", System.StringComparison.InvariantCulture);
                if (i > 0)
                {
                    tableName = linkTarget.Substring(0, i);
                }

                // boSet maps TableRef to DesignerName, so the filter holds designer names, not
                // table refs.
                if (boSet.ContainsKey(tableName))
                {
                    filterValues.Add(boSet[tableName]);
                }
            }
        }

        //leave it for test
        public XElement Get(string tableRef, Dictionary<string, object> primaryKeyValue)
        {
            // The definition comes from metadata, or from the schema when there is no metadata. A
            // separate connection is then opened to read the row.
            BusinessObjectDefinition boDef = GetBusinessObjectDefinition(tableRef);

            using (Connection sqlConnection = new Connection(_sessionContext))
            {
                return _dataAccess.Get(sqlConnection, boDef, primaryKeyValue);
            }
        }

        //leave it for test
        public XElement Get(string tableRef, string primaryKeyName, object primaryKeyValue)
        {
            // This wraps a single named key column into the dictionary form used by the
            // composite-key overload.
            Dictionary<string, object> pkeys = new Dictionary<string, object>
                                           {
                                               {
                                                   primaryKeyName, primaryKeyValue
                                               }
                                           };
            return Get(tableRef, pkeys);
        }


        //leave it for test
        public XElement Get(string tableRef, object primaryKeyValue)
        {
            // "BRADALIN_ID" is assumed as the key column name.
            Dictionary<string, object> pkeys = new Dictionary<string, object>
                                           {
                                               {
                                                   "BRADALIN_ID", primaryKeyValue
                                               }
                                           };
            return Get(tableRef, pkeys);
        }

        public virtual IEnumerable<Option<XElement>> GetAll()
        {
            logAccess.LogDebug("Metadata", SubSystemID.MetadataServices, LoggingContext.FromSessionContext(_sessionContext),
                                     "+DataAccess::GetAll");

            List<Option<XElement>> retVal = new List<Option<XElement>>();
            // Read mode: pure validation objects are left out, and the FusionLink and attachment
            // filters are filled before any rows are read.
            Dictionary<string, BusinessObjectDefinition> boDefCollection =
                GetMasterBusinessObjectDefinitions(true);

            using (Connection sqlConnection = new Connection(_sessionContext))
            {
                foreach (BusinessObjectDefinition boDef in boDefCollection.Values)
                {
                    try
                    {
                        // The full definition collection is passed along with each definition, so
                        // the row reader can consult the other definitions.
                        IEnumerable<Option<XElement>> dataRows = _dataAccess.GetDataRows(boDef, sqlConnection, boDefCollection);
                        retVal.AddRange(dataRows);
                    }
                    catch (System.Exception ex)
                    {
                        // The first definition that fails is logged by its TableRef, and the
                        // exception stops the whole read. Rows already collected are not returned.
                        logAccess.LogWarn(SubSystemID.MetadataServices, LoggingContext.FromSessionContext(_sessionContext), ex,
                                          "DataAccess::GetAll: Unable to read BO data for " + boDef.TableRef);
                        throw ex;
                    }
                }
            }

            logAccess.LogDebug("Metadata", SubSystemID.MetadataServices, LoggingContext.FromSessionContext(_sessionContext),
                                                 "-DataAccess::GetAll");

            return retVal;
        }

        public string Path(MetadataType metadataType, string id)
        {
            throw new NotSupportedException();
        }

        public Option<XElement> GetField(string tableRef, string fieldRef)
        {
            throw new NotSupportedException();
        }

        public MetadataDefinition Definition(MetadataType metadataType, string id)
        {
            throw new NotSupportedException();
        }
    }
}
