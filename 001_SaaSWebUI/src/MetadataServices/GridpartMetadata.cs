/*
 * Defines a grid dashboard part and turns it into deferred database work. Reads go through
 * `GetAll` and `Get`. These either open a `Connection` from the session or use the caller's
 * connection, and they pick between two loading routines depending on whether `DdlController`
 * reports tracking enabled. `getInsert` builds two `Insert` statements and a change-log state,
 * then appends one action to the caller's list. The first statement writes the dashboard-part row;
 * the second writes a grid row linked to it by `DBPartId`. Nothing executes until the caller
 * invokes that action with a connection and a result list, and the translation actions are queued
 * right after it.
 */
using MetaDataDefinition.Attributes;
using Newtonsoft.Json;
using DataLayer;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Dashboard;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SaaS.WebUI.MetadataServices
{
    [Serializable]
    public partial class GridpartMetadata
    {
        [IdAttribute]
        public string Id;
        [ObjectTypeField]
        public string ObjectId { get; set; }
        [DisplayNameField]
        public string Name { get; set; }
        public string Description { get; set; }
        public string GridPartId { get; set; }
        public string SearchId { get; set; }
        public string SearchName { get; set; }
        public string GridDef { get; set; }
        public string Config { get; set; }
        public bool OpenInParentObject { get; set; }


        /// <summary>
        /// These audit fields are skipped by Newtonsoft serialization, so a deserialized instance
        /// has `LastModified` equal to `default(DateTime)` (year 1). `getInsert` treats that as
        /// earlier than 2000-01-01 and stores the current UTC time instead.
        /// </summary>
        [JsonIgnore]
        public DateTime LastModified { get; set; }
        [JsonIgnore]
        public string CreatedBy { get; set; }
        [JsonIgnore]
        public string LastModBy { get; set; }
        /// <summary>
        /// Translations attached to this part; `getInsert` hands them to
        /// `DashboardPartDefinitionUpdate.AddTranslation` under the record id it settles on.
        /// </summary>
        public List<FieldTranslation> localeInfo;

        public GridpartMetadata()
        {
        }
        /// <summary>
        /// Fills the audit fields with exactly 2000-01-01 and empty strings. Because `getInsert`
        /// tests `LastModified &lt; 2000-01-01`, that date is kept as is, while the empty user
        /// names fall back to the session login.
        /// </summary>
        public GridpartMetadata(string id, string objectId, string name, string description, string gridpartId, string searchId, string searchName, string gridDef, bool? openInParentObject)
            : this(id, objectId, name, description, gridpartId, searchId, searchName, gridDef, openInParentObject, new DateTime(2000, 1, 1), String.Empty, String.Empty)
        {
        }

        public GridpartMetadata(string id, string objectId, string name, string description, string gridpartId, string searchId, string searchName, string gridDef,
                                     bool? openInParentObject, DateTime lastModified, string createdBy, string lastModBy, string config=null)
        {
            // Only an explicit true gives true; both null and false give false.
            bool openInParentObjectBool = false;
            if (openInParentObject.HasValue)
            {
                if (openInParentObject == true)
                {
                    openInParentObjectBool = true;
                }
            }

            Id = id;
            Name = name;
            ObjectId = objectId;
            Description = description;
            GridPartId = gridpartId;
            SearchId = searchId;
            SearchName = searchName;
            GridDef = gridDef;
            Config = config;

            OpenInParentObject = openInParentObjectBool;
            LastModified = lastModified;
            CreatedBy = createdBy;
            LastModBy = lastModBy;
        }

        /// <summary>
        /// Throws `ApplicationException` when `Name` is null or empty. For `Id`, only the empty
        /// string is rejected; a null `Id` passes, and `getInsert` then generates an id for it.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(Name))
            {
                throw new ApplicationException("List DashboardPart Name is not defined");
            }

            if (Id == string.Empty)
            {
                throw new ApplicationException("List DashboardPart Id is not defined");
            }
        }

        /// <summary>
        /// Passes `String.Empty` as the record id to the shared loader instead of a specific id.
        /// </summary>
        public static IEnumerable<GridpartMetadata> GetAll(ISessionContext session, Dictionary<string, List<FieldTranslation>> locales, string gridType)
        {
            return GetItems(session, locales, String.Empty, gridType);
        }
        /// <summary>
        /// Returns the item only when exactly one comes back. Zero results and several results both
        /// give null.
        /// </summary>
        public static GridpartMetadata Get(ISessionContext session, Dictionary<string, List<FieldTranslation>> locales, string id, string gridType)
        {
            List<GridpartMetadata> gridparts = GetItems(session, locales, id, gridType);
            if (gridparts != null && gridparts.Count == 1)
            {
                return gridparts[0];
            }
            return null;
        }
        /// <summary>
        /// Makes the same tracking-based choice as the private `GetItems`, but on a connection the
        /// caller owns, so it is not disposed here.
        /// </summary>
        public static GridpartMetadata Get(IConnection connection, Dictionary<string, List<FieldTranslation>> locales, string id, string gridType)
        {
            Boolean trackingEnabled = DdlController.IsTrackingEnabled(connection);
            List<GridpartMetadata> gridparts = !trackingEnabled ? 
                GetItems(connection, locales, id, gridType) 
                : GetItemsWithSplitSql(connection, locales, id, gridType, trackingEnabled);
            if (gridparts!= null && gridparts.Count == 1)
            {
                return gridparts[0];
            }
            return null;
        }

        /// <summary>
        /// The connection lives only for this call; the returned `List` is complete before the
        /// `using` block disposes it.
        /// </summary>
        private static List<GridpartMetadata> GetItems(ISessionContext sessionContext, Dictionary<string, List<FieldTranslation>> locales, string recId, string gridType)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                Boolean trackingEnabled = DdlController.IsTrackingEnabled(connection);
                return !trackingEnabled ?
                    GetItems(connection, locales, recId, gridType) :
                    GetItemsWithSplitSql(connection, locales, recId, gridType, trackingEnabled);
            }
        }

        /// <summary>
        /// Builds the statements now and queues them as one action; `_sessionContext` and
        /// `GridPart` are read again when the action runs, for logging and the `SearchId` check.
        /// </summary>
        public static void getInsert(List<Action<IConnection, List<TransactionalResult>>> _actions, GridpartMetadata GridPart, ISessionContext _sessionContext, string gridType, XElement newXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            string gridPartId = String.Empty;
            // A null or empty `Id` gets a new id; otherwise the caller's id is kept as the
            // `RecId`.
            if (String.IsNullOrEmpty(GridPart.Id))
            {
                gridPartId = ODB.NewGuid(_sessionContext.ApplicationID());
            }
            else
            {
                gridPartId = GridPart.Id;
            }
            // The grid row always gets a fresh `RecId` of its own and points back to the part
            // through `DBPartId`.
            string gridPartListId = ODB.NewGuid(_sessionContext.ApplicationID());
            Insert InsertQuery = new Insert("Bradalin_def_DashboardPart");
            InsertQuery.InMemoryValidator = inMemoryValidator;
            InsertQuery.SetValue("RecId", gridPartId);
            InsertQuery.SetValue("Name", GridPart.Name);
            InsertQuery.SetValue("Description", GridPart.Description);
            // The raw `gridType` string is stored in `Type`; the mapped metadata type below is
            // used only for the change log.
            InsertQuery.SetValue("Type", gridType);
            InsertQuery.SetValue("ObjectId", GridPart.ObjectId);
            InsertQuery.SetValue("Config", GridPart.Config);

            // An empty creator or modifier falls back to the current login.
            InsertQuery.SetValue("CreatedBy", (string.IsNullOrEmpty(GridPart.CreatedBy)) ? _sessionContext.LoginID() : GridPart.CreatedBy);
            InsertQuery.SetValue("LastModBy", (string.IsNullOrEmpty(GridPart.LastModBy)) ? _sessionContext.LoginID() : GridPart.LastModBy);
            // Dates before 2000-01-01 become `DateTime.UtcNow`. For example, year 1 becomes now,
            // while 2000-01-01 itself is stored unchanged.
            InsertQuery.SetValue("CreateddateTime", GridPart.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : GridPart.LastModified);
            InsertQuery.SetValue("LastModDateTime", GridPart.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : GridPart.LastModified);

            Insert InsertQueryG = new Insert("Bradalin_def_DBPartObjGrid");
            InsertQueryG.InMemoryValidator = inMemoryValidator;
            InsertQueryG.SetValue("RecId", gridPartListId);
            InsertQueryG.SetValue("SearchId", GridPart.SearchId);
            InsertQueryG.SetValue("GridDef", GridPart.GridDef);
            InsertQueryG.SetValue("OpenInParentObject", GridPart.OpenInParentObject);
            // The single grid row is always written with `SortOrder` 1.
            InsertQueryG.SetValue("SortOrder", 1);
            InsertQueryG.SetValue("DBPartId", gridPartId);

            // `dashboardmspgridpart` maps to `MSPGridDashboardPart` and `dashboardspecialgrid`
            // maps to `SpecialDashboardPart`; any other `gridType`, including null, maps to
            // `ListDashboardPart`.
            bool isMSPGrid = DashboardPartType.dashboardmspgridpart.ToString() == gridType;
            bool isSpecialGrid = DashboardPartType.dashboardspecialgrid.ToString() == gridType;
            var objectType = "";
            if (isMSPGrid)
            {
                objectType = MetadataType.MSPGridDashboardPart.ToString();
            }
            else if (isSpecialGrid)
            {
                objectType = MetadataType.SpecialDashboardPart.ToString();
            }
            else
            {
                objectType = MetadataType.ListDashboardPart.ToString();
            }

            // Logs a create, `"C"`, under an id such as `"Sales (abc)"`, built from the part name
            // and the chosen `RecId`.
            ChangeLogState changeLogState = new ChangeLogState()
                {
                    ToLog = true,
                    OpType = "C",
                    ObjectId = GridPart.Name + " (" + gridPartId + ")",
                    ObjectType = objectType,
                    OldXml = null,
                    NewXml = newXml,
                    OnBusinessObject = newXml.ReadBusinessObjectB4Pluralized()
                };

            _actions.Add((c, transactionalResult) =>
            {
                 try
                 {
                    // The connection is attached only at run time, so the same prepared statement
                    // runs on whatever connection the caller supplies.
                    InsertQuery.Connection = c;
                    InsertQuery.Execute();
                    // The part row is always inserted, but the grid row only when `SearchId` is
                    // non-empty.
                    if(!String.IsNullOrEmpty(GridPart.SearchId))
                    {
                        InsertQueryG.Connection = c;
                        InsertQueryG.Execute();
                    }
                    // Runs only if the inserts did not throw, so a failed insert leaves no
                    // change-log entry.
                    ChangeLogger.LogChangeLog(_sessionContext, c, changeLogState);
                 }
                 catch(Exception ex)
                 {
                    // Exceptions are recorded, not rethrown. A message starting with `"Warning:"`
                    // becomes a warning and anything else an error; the in-memory validator keeps
                    // only the message text, otherwise the exception object is kept.
                    if (inMemoryValidator)
                    {
                        if (ex.Message.StartsWith("Warning:"))
                        {
                            transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message));
                        }
                        else
                        {
                            transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalError, ex.Message));
                        }
                    }
                    else
                    {
                        if (ex.Message.StartsWith("Warning:"))
                        {
                            transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message));
                        }
                        else
                        {
                            transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalError, ex));
                        }
                    }
                 }
            });

            // The translation actions are appended after the insert action in the same list.
            DashboardPartDefinitionUpdate.AddTranslation(gridPartId, GridPart.localeInfo, _actions, _sessionContext, inMemoryValidator, validatorSqlSchemaState);
        }
    }
}
