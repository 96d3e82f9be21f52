/*
 * Decides which record changes belong in the change log and collects them for one save. Change
 * logging needs four things: a session context, a session that is not a validation context, a
 * known business object, and a table that counts as configuration data (IsConfigurationData). An
 * instance gathers qualifying states through AddChangeLogState, then Save passes them to
 * ChangeLogger in a single call. Clear empties the list. The static IsChangeLogRequired overloads
 * make the same check for save data, grid actions and form actions, and fill a dictionary keyed by
 * record instead.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using DataLayer;
using HEAT.WebUI.ChangeLogger;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.MetadataServices
{
    public class ChangeLogHelper
    {
        /// <summary>
        /// Holds only states whose ToLog is true. Save leaves it as it is, so a second Save passes
        /// the same states again unless Clear runs in between.
        /// </summary>
        private readonly List<ChangeLogState> _changeLogStates = new List<ChangeLogState>();

        /// <summary>
        /// Matched case-insensitively against a table's TableRef. These tables never count as
        /// configuration data.
        /// </summary>
        public static readonly ICollection<string> ExcludeChangeLogObjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Attachment#",
            "FusionAttachments#"
        };

        /// <summary>
        /// Leaves SessionContext null, so every state this instance builds has ToLog false and
        /// nothing is collected.
        /// </summary>
        public ChangeLogHelper()
        {
        }

        public ChangeLogHelper(ISessionContext sessionContext, HttpContext httpContext)
        {
            SessionContext = sessionContext;
            HttpContext = httpContext;
        }

        public ISessionContext SessionContext { get; }

        public HttpContext HttpContext { get; }

        public IReadOnlyList<ChangeLogState> ChangeLogStates => _changeLogStates;

        /// <summary>
        /// The operation is a code that ToOpType maps, so "d" becomes "delete" and no new XML is
        /// read. The new row XML is fetched only after the state qualifies, so rows that will not
        /// be logged cost no read.
        /// </summary>
        public ChangeLogState CreateChangeLogState(string operation, string objectId, string objectType, IConnection connection, XElement oldXml, bool readNewXml = true)
        {
            var state = IsChangeLogRequired(SessionContext, ToOpType(operation), objectId, objectType);
            if (!state.ToLog)
            {
                return state;
            }

            state.OldXml = oldXml;
            // A deleted row has nothing left to read, so it keeps only its old XML.
            if (readNewXml && state.OpType != "delete")
            {
                state.NewXml = GetRowXmlDataWithCheckForNull(objectId, objectType, connection);
            }

            return state;
        }

        public void AddChangeLogState(string operation, string objectId, string objectType, IConnection connection, XElement oldXml, bool readNewXml = true)
        {
            var state = CreateChangeLogState(operation, objectId, objectType, connection, oldXml, readNewXml);
            if (state.ToLog)
            {
                _changeLogStates.Add(state);
            }
        }

        /// <summary>
        /// Gives null when the id or the type is empty. Otherwise it reads the row through
        /// DataAccess with the helper's session context.
        /// </summary>
        public XElement GetRowXmlDataWithCheckForNull(string objectId, string objectType, IConnection connection)
        {
            if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(objectType))
            {
                return null;
            }

            return new DataAccess(SessionContext).Get(objectType, objectId);
        }

        public void Save(IConnection connection)
        {
            // An empty list makes no call to ChangeLogger.
            if (_changeLogStates.Count > 0)
            {
                ChangeLogger.LogChangeLog(SessionContext, connection, _changeLogStates.ToArray());
            }
        }

        public void Clear()
        {
            _changeLogStates.Clear();
        }

        /// <summary>
        /// Letter codes are matched in any case, so "i" and "C" both become "insert". Any other
        /// value comes back unchanged, and null stays null.
        /// </summary>
        private static string ToOpType(string operation)
        {
            switch ((operation ?? string.Empty).ToUpperInvariant())
            {
                case "C":
                case "I":
                    return "insert";
                case "U":
                    return "update";
                case "D":
                    return "delete";
                default:
                    return operation;
            }
        }

        /// <summary>
        /// The business object lookup runs only after the cheap checks pass. ToLog stays true only
        /// when that lookup finds a definition and the table counts as configuration data.
        /// </summary>
        public static ChangeLogState IsChangeLogRequired(ISessionContext sessionContext, string opType, string objectId, string objectType, bool resolveBusinessObject = true)
        {
            var state = new ChangeLogState
            {
                OpType = opType,
                ObjectId = objectId,
                ObjectType = objectType,
                ToLog = sessionContext != null && !ChangeLogger.IsValidationContext(sessionContext) && !string.IsNullOrEmpty(objectType)
            };

            if (state.ToLog)
            {
                state.Bo = new DataAccess(sessionContext).GetBusinessObjectDefinition(objectType);
                state.ToLog = state.Bo != null && IsConfigurationData(sessionContext, objectType);
            }

            return state;
        }

        // The records whose changes the change log carries into metadata packages, as GetMasterBusinessObjectDefinitions
        // picks them for data: validation-list tables and tables that have no business-object metadata.
        private static bool IsConfigurationData(ISessionContext sessionContext, string objectType)
        {
            var table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(objectType, sessionContext);
            if (table == null)
            {
                return true;
            }

            // Even a pure validation table drops out if its TableRef is on the exclusion list.
            return !ExcludeChangeLogObjects.Contains(table.TableRef)
                && (table.PureValidationObject || System.Linq.Enumerable.Contains(Staging.DefinitionsUpdateManager.PureValidationTableRefs(sessionContext), table.TableRef, StringComparer.OrdinalIgnoreCase));
        }

        public static ChangeLogState IsChangeLogRequired(ISessionContext sessionContext, string tableReference)
        {
            // Checks a whole table as an update with no record id.
            return IsChangeLogRequired(sessionContext, "update", null, tableReference, true);
        }

        public static bool IsChangeLogRequired(ISessionContext sessionContext, string opType, string objectId, string objectType, out ChangeLogState changeLogState)
        {
            changeLogState = IsChangeLogRequired(sessionContext, opType, objectId, objectType);
            return changeLogState.ToLog;
        }

        /// <summary>
        /// Adds one state per non-null item that needs logging, keyed by the item's key. It returns
        /// true if at least one did. A dictionary that was null stays null when none qualify.
        /// </summary>
        public static bool IsChangeLogRequired(ISessionContext sessionContext, IDictionary<string, SaveDataItem> data, ref Dictionary<string, ChangeLogState> changeLog)
        {
            var required = false;
            if (data == null)
            {
                return false;
            }

            foreach (var item in data)
            {
                if (item.Value == null)
                {
                    continue;
                }

                required |= AddChangeLogState(sessionContext, item.Value.op, item.Value.objectId, item.Value.objectType, item.Key, ref changeLog);
            }

            return required;
        }

        public static bool IsChangeLogRequired(ISessionContext sessionContext, GridActionParams gridParams, ref Dictionary<string, ChangeLogState> changeLog)
        {
            var required = false;
            if (gridParams == null || gridParams.recordIds == null)
            {
                return false;
            }

            // Each record's RecordId serves as both its id and its dictionary key, so records with
            // an empty RecordId are skipped.
            foreach (var record in gridParams.recordIds)
            {
                if (record == null)
                {
                    continue;
                }

                required |= AddChangeLogState(sessionContext, "update", record.RecordId, record.ObjectType, record.RecordId, ref changeLog);
            }

            return required;
        }

        public static bool IsChangeLogRequired(ISessionContext sessionContext, FormActionParams formParams, ref Dictionary<string, ChangeLogState> changeLog)
        {
            if (formParams == null)
            {
                return false;
            }

            // Passes "create" for a new record and "update" otherwise, with the object id as the
            // key.
            return AddChangeLogState(sessionContext, formParams.isnew ? "create" : "update", formParams.objectId, formParams.actualObjectType, formParams.objectId, ref changeLog);
        }

        /// <summary>
        /// An empty key returns false before any lookup. The dictionary is created on the first
        /// qualifying state, and a repeated key replaces the earlier state.
        /// </summary>
        private static bool AddChangeLogState(ISessionContext sessionContext, string opType, string objectId, string objectType, string key, ref Dictionary<string, ChangeLogState> changeLog)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            ChangeLogState state;
            if (!IsChangeLogRequired(sessionContext, opType, objectId, objectType, out state))
            {
                return false;
            }

            if (changeLog == null)
            {
                changeLog = new Dictionary<string, ChangeLogState>();
            }

            changeLog[key] = state;
            return true;
        }

        public static BusinessObjectDefinition GetBusinessObjectDefinition(ISessionContext sessionContext, IConnection connection, string objectName)
        {
            // An empty name gives null without a lookup.
            if (string.IsNullOrEmpty(objectName))
            {
                return null;
            }

            return new DataAccess(sessionContext).GetBusinessObjectDefinition(objectName);
        }

        /// <summary>
        /// Only the helper's collected states are saved. The connection falls back to the
        /// transaction's connection, and a null helper does nothing.
        /// </summary>
        public static void SaveChangeLogData(ObjectTransaction transaction, IConnection connection, ChangeLogHelper helper, List<ChangeLoggerRecord> records)
        {
            // the committed transaction's change log states, which the helper collected, go to the change log
            helper?.Save(connection ?? transaction?.GetConnection());
        }
    }
}
