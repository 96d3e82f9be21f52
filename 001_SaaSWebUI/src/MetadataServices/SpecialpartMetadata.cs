/*
 * Defines a special dashboard part, stored as a single dashboard-part row plus translation rows,
 * and builds deferred create, update and delete work for it. Reads go through `GetItems`, which
 * uses a single loader with no tracking-based choice. `Get` keeps a result only when exactly one
 * row matches. `getInsert`, `getUpdate` and `getDelete` each prepare their statements and
 * change-log state immediately and append actions to the caller's list. When the caller later runs
 * those actions with a connection and a result list, failures are recorded in the list instead of
 * being thrown. The insert copies values from the object through `DashboardPartDefinitionUpdate`;
 * the update sets columns one by one; the delete removes the part row and its `_Lang` rows in two
 * separate actions.
 */
using MetaDataDefinition.Attributes;
using DataLayer;
using SaaS.StandardizedMetadata;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace SaaS.WebUI.MetadataServices
{
    [Serializable]
    public partial class SpecialpartMetadata
    {
        [IdAttribute]
        public string Id;
        [DisplayNameField]
        public string Name { get; set; }
        public string Description { get; set; }
        public string Config { get; set; }
        /// <summary>
        /// Holds the part type passed to the constructor as `partType`; `getUpdate` writes it only
        /// when it is non-empty.
        /// </summary>
        public string Type { get; set; } 

        /// <summary>
        /// Excluded from Newtonsoft serialization, so after deserialization `LastModified` is year
        /// 1, and insert and update replace it with the current UTC time.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DateTime LastModified { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string CreatedBy { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string LastModBy { get; set; }
        public List<FieldTranslation> localeInfo;

        public SpecialpartMetadata()
        {
        }
        /// <summary>
        /// Uses 2000-01-01 and empty user names. That date is not below the cutoff, so it is stored
        /// as given.
        /// </summary>
        public SpecialpartMetadata(string id, string name, string description, string config, string partType)
            : this(id, name, description, config, partType, new DateTime(2000, 1, 1), String.Empty, String.Empty)
        {
        }
        public SpecialpartMetadata(string id, string name, string description, string config, string partType, DateTime lastModified, string createdBy, string lastModBy)
        {


            Id = id;
            Name = name;
            Description = description;
            Config = config;
            Type = partType;

            LastModified = lastModified;
            CreatedBy = createdBy;
            LastModBy = lastModBy;
        }
        /// <summary>
        /// Rejects a null or empty `Name`, but only an empty `Id`; a null `Id` passes.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(Name))
            {
                throw new ApplicationException("Special DashboardPart Name is not defined");
            }

            if (Id == string.Empty)
            {
                throw new ApplicationException("Special DashboardPart Id is not defined");
            }
        }
        /// <summary>
        /// Passes `String.Empty` as the record id to the loader instead of a specific id.
        /// </summary>
        public static List<SpecialpartMetadata> GetAll(ISessionContext session, Dictionary<string, List<FieldTranslation>> locales)
        {
            return GetItems(session, locales, String.Empty);
        }

        /// <summary>
        /// The connection is disposed when this returns; the `List` result is already built by
        /// then.
        /// </summary>
        private static List<SpecialpartMetadata> GetItems(ISessionContext _sessionContext, Dictionary<string, List<FieldTranslation>> locales, string recId)
        {
            using (Connection connection = new Connection(_sessionContext))
            {
                return GetItems(connection, locales, recId);
            }
        }

        /// <summary>
        /// Zero matches or more than one both yield null.
        /// </summary>
        public static SpecialpartMetadata Get(ISessionContext session, Dictionary<string, List<FieldTranslation>> locales, string id)
        {
            List<SpecialpartMetadata> specialparts = GetItems(session, locales, id);
            if (specialparts!= null && specialparts.Count == 1)
            {
                return specialparts[0];
            }
            return null;
        }

        /// <summary>
        /// Uses the caller's connection without disposing it.
        /// </summary>
        public static SpecialpartMetadata Get(IConnection connection, Dictionary<string, List<FieldTranslation>> locales, string id)
        {
            List<SpecialpartMetadata> specialparts =  GetItems(connection, locales, id);
            if (specialparts != null && specialparts.Count == 1)
            {
                return specialparts[0];
            }
            return null;
        }

        public static void getInsert(List<Action<IConnection, List<TransactionalResult>>> _actions, SpecialpartMetadata specialpart, ISessionContext _sessionContext, XElement newXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            System.Collections.Generic.IDictionary<string, object> specialObj = null;
            // Column values other than `RecId` and the audit columns come from this dictionary,
            // which is built from the whole object and applied by `SetQueryValues`.
            specialObj = DashboardPartDefinitionUpdate.ObjectToDictionary(specialpart);
            Insert insert = new Insert("Bradalin_def_DashboardPart");
            insert.InMemoryValidator = inMemoryValidator;
            // A new id is generated on every call and then replaced when the caller supplied a
            // non-empty `Id`.
            String recId = ODB.NewGuid(_sessionContext.ApplicationID());
            if (!string.IsNullOrEmpty(specialpart.Id))
            {
                recId = specialpart.Id;
            }
            insert.SetValue("RecId", recId);
            DashboardPartDefinitionUpdate.SetQueryValues(insert, specialObj);
            // Empty creator or modifier names fall back to the session login, and dates before
            // 2000-01-01 fall back to `DateTime.UtcNow`.
            insert.SetValue("CreatedBy", (string.IsNullOrEmpty(specialpart.CreatedBy)) ? _sessionContext.LoginID() : specialpart.CreatedBy);
            insert.SetValue("LastModBy", (string.IsNullOrEmpty(specialpart.LastModBy)) ? _sessionContext.LoginID() : specialpart.LastModBy);
            insert.SetValue("CreateddateTime", specialpart.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : specialpart.LastModified);
            insert.SetValue("LastModDateTime", specialpart.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : specialpart.LastModified);
            // Logs a create, `"C"`, with `ObjectId` formatted as name followed by the record id in
            // parentheses.
            ChangeLogState changeLogState = new ChangeLogState()
            {
                ToLog = true,
                OpType = "C",
                ObjectId = specialpart.Name + " (" + recId + ")",
                ObjectType = MetadataType.SpecialDashboardPart.ToString(),
                OldXml = null,
                NewXml = newXml,
                OnBusinessObject = newXml.ReadBusinessObjectB4Pluralized()
            };
            // Runs later on the caller's connection; the change log is written only if the insert
            // succeeds.
            _actions.Add((c, transactionalResult) =>
            {
                try
                {
                    insert.Connection = c;
                    insert.Execute();
                    ChangeLogger.LogChangeLog(_sessionContext, c, changeLogState);
                }
                catch (Exception ex)
                {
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

            // Translations are stored under the same `recId`, whether it was generated or
            // supplied.
            DashboardPartDefinitionUpdate.AddTranslation(recId, specialpart.localeInfo, _actions, _sessionContext, inMemoryValidator, validatorSqlSchemaState);
        }

        /// <summary>
        /// `Name` and `Description` are always written, even when null. An empty `Type` or `Config`
        /// is left out of the update. `CreatedBy` and the creation date are never touched.
        /// </summary>
        public static void getUpdate(List<Action<IConnection, List<TransactionalResult>>> _actions, SpecialpartMetadata specialpart, SpecialpartMetadata oldSpecialpart, ISessionContext _sessionContext, XElement newXml, XElement oldXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            DataLayer.Update update = new DataLayer.Update("Bradalin_def_DashboardPart");
                update.SetValue("Name", specialpart.Name);
                update.SetValue("Description", specialpart.Description);

            if (!string.IsNullOrEmpty(specialpart.Type))
            {
                update.SetValue("Type", specialpart.Type);
            }
            if (!string.IsNullOrEmpty(specialpart.Config))
            {
                update.SetValue("Config", specialpart.Config);
            }
            

            // Unlike the insert path, `LastModBy` is written exactly as given, with no fallback to
            // the login.
            update.SetValue("LastModDateTime", specialpart.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : specialpart.LastModified);
                 update.SetValue("LastModBy", specialpart.LastModBy);
            // A null `Id` becomes empty, and single quotes are doubled before the id is placed
            // inside quotes; for example `a'b` becomes `'a''b'`.
            update.Where("RecId= '" + (specialpart.Id ?? string.Empty).Replace("'", "''") + "'");

            // Logs an update, `"U"`, with both old and new XML; the business object is read from
            // `oldXml`.
            ChangeLogState changeLogState = new ChangeLogState()
            {
                ToLog = true,
                OpType = "U",
                ObjectId = specialpart.Name + " (" + specialpart.Id + ")",
                ObjectType = MetadataType.SpecialDashboardPart.ToString(),
                OldXml = oldXml,
                NewXml = newXml,
                OnBusinessObject = oldXml.ReadBusinessObjectB4Pluralized()
            };
            // The update and its change log share the caller's connection; a failed update skips
            // the log and is recorded in the result list.
            _actions.Add((c, transactionalResult)  =>
            {
                try
                {
                    update.Connection = c;
                    update.Execute();

                    ChangeLogger.LogChangeLog(_sessionContext, c, changeLogState);
                }
                catch (Exception ex)
                {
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

            // Translations are keyed by the existing `specialpart.Id`; no id is generated on this
            // path.
            DashboardPartDefinitionUpdate.AddTranslation(specialpart.Id, specialpart.localeInfo, _actions, _sessionContext, inMemoryValidator, validatorSqlSchemaState);
        }

        /// <summary>
        /// Queues two actions: first the part delete with its change log, then the translation
        /// delete. Each has its own try/catch, so a failure in one is recorded and does not escape
        /// from that action.
        /// </summary>
        public static void getDelete(List<Action<IConnection, List<TransactionalResult>>> _actions, String Id, ISessionContext _sessionContext, XElement oldXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            // Matches on `RecId`, with a null `Id` treated as empty and single quotes doubled.
            DataLayer.Delete d = new DataLayer.Delete("Bradalin_def_DashboardPart").Where("RecId = '" + (Id ?? string.Empty).Replace("'", "''") + "'");
            // Logs a delete, `"D"`. Only the id is known here, so `ObjectId` is the id in
            // parentheses with no name, and `NewXml` is null.
            ChangeLogState changeLogState = new ChangeLogState()
            {
                ToLog = true,
                OpType = "D",
                ObjectId = "(" + Id + ")",
                ObjectType = MetadataType.SpecialDashboardPart.ToString(),
                OldXml = oldXml,
                NewXml = null,
                OnBusinessObject = oldXml.ReadBusinessObjectB4Pluralized()
            };
            _actions.Add((c, transactionalResult) =>
            {
                try
                {
                    d.Connection = c;
                    d.Execute();

                    ChangeLogger.LogChangeLog(_sessionContext, c, changeLogState);
                }
                catch (Exception ex)
                {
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

            // Removes every translation row whose `RecId` equals the part id; no change-log entry
            // is written for this delete.
            DataLayer.Delete translationDelete = new DataLayer.Delete("Bradalin_def_DashboardPart_Lang").Where("RecId = '" + (Id ?? string.Empty).Replace("'", "''") + "'");
            _actions.Add((c, transactionalResult) =>
            {
                try
                {
                    translationDelete.Connection = c;
                    translationDelete.Execute();
                }
                catch (Exception ex)
                {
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
        }
    }
}
