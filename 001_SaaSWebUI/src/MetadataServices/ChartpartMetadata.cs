/*
 * Holds one chart dashboard part as plain fields, checks that it has a name and an id, reads parts
 * through a connection opened from the session, and queues the insert of a part as a deferred
 * action. GetAll and both Get overloads go through GetItems, and the session overload opens a
 * connection and passes it on. getInsert prepares the insert row and its change-log entry at once,
 * then adds an action that runs them later against whatever connection the caller supplies. The
 * translations are queued through the same action list right after the insert action.
 */
using System;
using System.Collections.Generic;
using DataLayer;                                // Domain layer that has data access classes like insert and Update.
using System.Xml.Linq;
using MetaDataDefinition.Attributes;
using Newtonsoft.Json;
using SaaS.StandardizedMetadata;
using SaaS.Utilities;
using SaaS.WebUI.AdminUI.Wizard;
using SaaS.WebUI.Dashboard;
using DataLayer.StoredValues;


namespace SaaS.WebUI.MetadataServices
{       
    /// <summary>
    /// Class to define and get extra properties fo DashboartPart.
    /// </summary>
     [Serializable]
    public partial class ChartpartMetadata
    {
        /// <summary>
        /// A public field rather than a property. getInsert uses it as the record id when it is not
        /// null or empty.
        /// </summary>
        [IdAttribute] public string Id;
        
        [ObjectTypeFieldAttribute]
        public string ObjectId { get; set; }
        
        [DisplayNameFieldAttribute]
        public string Name { get; set; }
        public string Config { get; set; }
        public string Type { get; set; }
        public string Data { get; set; }
        public string Description{get;set;}
        
        /// <summary>
        /// Newtonsoft leaves these audit values out of JSON. A part read back from JSON therefore
        /// has the default LastModified and null creator fields, and getInsert fills those in.
        /// </summary>
        [JsonIgnore]
        public System.DateTime LastModified { get; set; }
        [JsonIgnore]
        public string CreatedBy { get; set; }
        [JsonIgnore]
        public string LastModBy { get; set; }
        /// <summary>
        /// getInsert hands these translations to AddTranslation under the part's resolved record
        /// id.
        /// </summary>
        public List<FieldTranslation> localeInfo;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public ChartpartMetadata()
        {
        }
        
        /// <summary>
        /// Delegates with a LastModified of 2000-01-01 and empty creator names. getInsert writes
        /// that date as it is, because it is not earlier than the cut-off, and it replaces the
        /// empty names with the current login.
        /// </summary>
        public ChartpartMetadata(string id, string objectId, string name, string config,string data,string description)
            : this(id, objectId, name, config,data,description, new DateTime(2000, 1, 1), string.Empty, string.Empty)
        {
        }

        public ChartpartMetadata(string id, string objectId, string name, string config,string data,string description, DateTime lastModified,
            string createdBy, string lastModBy)
        {
            this.Name = name;
            this.Id = id;
            this.ObjectId=objectId;
            this.Name = name;
            this.Config = config;
            this.Data=data;
            this.Description=description;
            // The type is fixed here whatever the caller passes. The parameterless constructor
            // leaves it null.
            this.Type=DashboardPartType.dashboardchartpanel.ToString();
            this.LastModified = lastModified;
            this.CreatedBy = createdBy;
            this.LastModBy = lastModBy;
        }

        /// <summary>
        /// Does some validation to see if the Attirbute is allowed to be saved.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(Name))
            {
                throw new ApplicationException("Chart part name is not defined");
            }
            // Only the empty string is rejected. A null Id passes this check, and getInsert then
            // generates a new GUID for it.
            if (Id==string.Empty)
            {
                throw new ApplicationException("Chart DashboardPart Id is not defined");
            }
        } 

  
        /// <summary>
        /// Return all Chart Panels defined in the Database
        /// </summary>
        /// <param name="session">Current session so we can se what Database that is targeted</param>
        /// <param name="locales">Used to see what fields to translate</param>
        /// <returns>List of all defined Chart Panels</returns>        
        public static List<ChartpartMetadata> GetAll(ISessionContext session, Dictionary<string, List<FieldTranslation>> locales)
        {
            // Passes an empty id to GetItems.
            return GetItems(session, locales,string.Empty);
        }
        
          public static ChartpartMetadata Get(ISessionContext session, Dictionary<string, List<FieldTranslation>> locales,string id)
        {
            var cp = GetItems(session, locales, id);
            // Returns null unless exactly one part comes back. A lookup that yields zero parts, or
            // two or more, gives null.
            return cp != null && cp.Count == 1 ? cp[0] : null;
        }

        /// <summary>
        /// Gets the Chart Panel members defined for this Chart part
        /// </summary>
        /// <param name="connection">Database identification</param>
        /// <returns>List of Chart Panels</returns>
        public static ChartpartMetadata Get(IConnection connection, Dictionary<string, List<FieldTranslation>> locales, string id)
        {
            var cp = GetItems(connection, locales, id);
            return cp != null && cp.Count == 1 ? cp[0] : null;
        }

         /// <summary>
        /// Gets all the chart part defined in the System
        /// </summary>
        /// <param name="_sessionContext">Database to work with</param>
        /// <param name="locales">Translatatble fields</param>
        /// <returns></returns>
        private static List<ChartpartMetadata> GetItems(ISessionContext _sessionContext, Dictionary<string, List<FieldTranslation>> locales,string RecId)
        {
            // The connection is created from the session and disposed as soon as the
            // connection-based GetItems returns.
            using (DataLayer.Connection conn = new DataLayer.Connection(_sessionContext))
            {
                return GetItems(conn, locales,RecId);
            }
        }    

        /// <summary>
        /// Nothing is written here. The insert, its change log and the translations run only when
        /// the caller invokes the queued actions, each with a connection and a result list.
        /// </summary>
        public static void getInsert(List<System.Action<IConnection, List<TransactionalResult>>> _actions,ChartpartMetadata chartpart, ISessionContext _sessionContext, XElement newXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            IDictionary<string, object> queryDictionary=null;
            queryDictionary = DashboardPartDefinitionUpdate.ObjectToDictionary(chartpart);
            var update = new Insert("Frs_def_DashboardPart");
            update.InMemoryValidator = inMemoryValidator;
            // A GUID is always generated first and is only replaced when the part already carries
            // a non-empty Id.
            string recId = DataLayer.ODB.NewGuid(_sessionContext.ApplicationID());
            if (!string.IsNullOrEmpty(chartpart.Id))
            {
                recId = chartpart.Id;
            }
            update.SetValue("RecId", recId);
            DashboardPartDefinitionUpdate.SetQueryValues(update, queryDictionary);
            update.SetValue("CreatedBy", string.IsNullOrEmpty(chartpart.CreatedBy) ? _sessionContext.LoginID() : chartpart.CreatedBy);
            update.SetValue("LastModBy", string.IsNullOrEmpty(chartpart.LastModBy) ? _sessionContext.LoginID() : chartpart.LastModBy);
            // Dates before 2000-01-01 are replaced by the current UTC time. For example, the
            // DateTime.MinValue left by the parameterless constructor becomes now.
            update.SetValue("CreateddateTime", chartpart.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : chartpart.LastModified);
            update.SetValue("LastModDateTime", chartpart.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : chartpart.LastModified);
            // Built eagerly with operation "C". The object id combines name and record id, for
            // example "Sales (ab12)" for name Sales and id ab12.
            ChangeLogState changeLogState = new ChangeLogState
            {
                ToLog = true,
                OpType = "C",
                ObjectId = $"{chartpart.Name} ({recId})",
                ObjectType = MetadataType.Chart.ToString(),
                OldXml = null,
                NewXml = newXml,
                OnBusinessObject = MetadataExtensions.ReadBusinessObjectB4Pluralized(newXml)
            };

            // The closure captures update and changeLogState, so both are fixed when the action is
            // queued.
            _actions.Add((c, transactionalResult) =>
            {
                try
                {
                    update.Connection = c;
                    update.Execute();
                    // Runs only if Execute did not throw, so a failed insert leaves no change-log
                    // entry.
                    ChangeLogger.LogChangeLog(_sessionContext, c, new[] { changeLogState });
                }
                catch (Exception e)
                {
                    // The exception is not rethrown. It becomes an entry in the caller's result
                    // list, and a message starting with "Warning:" is recorded as a warning rather
                    // than an error.
                    if (inMemoryValidator)
                    {
                        // During in-memory validation only the message text is kept.
                        transactionalResult.Add(e.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message) : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                    }
                    else
                    {
                        // Outside in-memory validation the whole exception is stored with the
                        // error result.
                        transactionalResult.Add(e.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message) : new TransactionalResult(TransactionalResult.TransactionalError, e));
                    }
                }
            });
            // Receives the same action list and the resolved recId, after the insert action has
            // been added.
            DashboardPartDefinitionUpdate.AddTranslation(recId, chartpart.localeInfo, _actions, _sessionContext, inMemoryValidator, validatorSqlSchemaState);
        }
        
    }
}
