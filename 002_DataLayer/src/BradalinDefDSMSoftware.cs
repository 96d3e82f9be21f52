/*
 * Holds one software definition read from the BRADALIN_def_dsm_software# table and turns it into a
 * new BRADALIN_data_dsm_software# object inside a transaction. Two static dictionaries keyed by
 * session id remember a software RecId and the data object id or ids tied to it. Both are read and
 * cleared under onChangeLock. CreateSoftwareDataObject either saves a new data object through
 * MakeSoftwareDataCommand and MakeSoftwareDataFields, or links the remembered object to the given
 * links. UpdateSoftwareDataObject links every remembered id and then clears it. GetSoftware fills
 * an instance from a RecId query, and the link helpers turn an object reference into a LinkEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{   public class BradalinDefDSMSoftware
    {
        /// <summary>
        /// Session id to the software RecId whose data object is remembered in onChangeDSMDataId.
        /// This class only reads and removes entries; it never adds any.
        /// </summary>
        public static Dictionary<string, string> onChangeResultId = new Dictionary<string, string>();
        /// <summary>
        /// Session id to a remembered data object id, or several ids joined with '|', which
        /// UpdateSoftwareDataObject splits.
        /// </summary>
        public static Dictionary<string, string> onChangeDSMDataId = new Dictionary<string, string>();
        /// <summary>
        /// Held by both methods below for their whole check-then-remove sequence, so one call's
        /// lookups and removals are not interleaved with the other's.
        /// </summary>
        internal static readonly object onChangeLock = new object();

        public string Name;
        public string DSMSoftwareType;
        public string DSMId;
        public string Description;
        public bool IsApprovalRequired;

        public string RecId;
        public string BOName;

        /// <summary>
        /// Returns the new object id when one is created and null otherwise. If the stored RecId
        /// equals softwareObject.RecId but no non-null data id is stored, neither branch runs: the
        /// result is null and both dictionaries are left as they were.
        /// </summary>
        public static string CreateSoftwareDataObject(ISessionContext sessionContext, ObjectTransaction t, BradalinDefDSMSoftware softwareObject, List<LinkEntry> existingLinks)
        {
            string dsmSoftwareDataObjectId = null;
            lock (onChangeLock)
            {

            // Example: session S holds RecId "A" and softwareObject.RecId is "B"; the stored "A"
            // no longer applies, so a new data object is created.
            if (!onChangeResultId.ContainsKey(sessionContext.SessionId()) || onChangeResultId[sessionContext.SessionId()] != softwareObject.RecId) //Case were we need to create a new dsm software object data
            {
                // Drops the out-of-date RecId, so after a new object is created this session has
                // no remembered RecId.
                if (onChangeResultId.ContainsKey(sessionContext.SessionId()))
                {
                    onChangeResultId.Remove(sessionContext.SessionId());
                }

                try
                {
                    // The command carries existingLinks, so the new object is linked when it is
                    // saved. A failure is rethrown with a fixed message and the original exception
                    // kept as InnerException.
                    ObjectCommandData softwareDataCommand = MakeSoftwareDataCommand(softwareObject, existingLinks);
                    dsmSoftwareDataObjectId = SaveBatch.AddNewObject(sessionContext, t, softwareDataCommand);
                }
                catch (Exception ex) { throw new Exception("Creating Task.SoftwareInstallation object", ex); }
            }
            else if (onChangeDSMDataId.ContainsKey(sessionContext.SessionId()) && onChangeResultId.ContainsKey(sessionContext.SessionId()) && onChangeDSMDataId[sessionContext.SessionId()] != null && onChangeResultId[sessionContext.SessionId()] == softwareObject.RecId) //case were we already had created the DSM software object on the OnChange event, so no need to recreate
            {
                // link the value that we currently have in memory with the parent BO
                // the following code was added to be executed when the validation is being executed while the parent BO hasn't yet been created
                foreach (LinkEntry linkEntry in existingLinks)
                {
                    // The stored value is passed as one id here; it is not split on '|'.
                    t.AddLink(true, linkEntry.RelatedObjectType, linkEntry.RelatedObjectId, "BRADALIN_data_dsm_software#", onChangeDSMDataId[sessionContext.SessionId()], linkEntry.Relation);
                }
                // Both entries are cleared, so the next call for this session with the same RecId
                // creates a new object.
                onChangeDSMDataId.Remove(sessionContext.SessionId());
                onChangeResultId.Remove(sessionContext.SessionId());
            }
            }
            // Null in the reuse branch, because no object was created.
            return dsmSoftwareDataObjectId;
        }
 


        /// <summary>
        /// Links each remembered id to each entry in existingLinks. Example: a stored "x|y|" with
        /// two links gives four AddLink calls, and the empty piece after the last '|' is skipped.
        /// The data id entry is removed even when it is empty. onChangeResultId is not touched.
        /// </summary>
        public static void UpdateSoftwareDataObject(ISessionContext sessionContext, ObjectTransaction t, List<LinkEntry> existingLinks)
        {
            lock (onChangeLock)
            {
            if (onChangeDSMDataId.ContainsKey(sessionContext.SessionId()))
            {
                var dsmDataIDString = onChangeDSMDataId[sessionContext.SessionId()];

                if (!string.IsNullOrEmpty(dsmDataIDString))
                {
                    // Example: "x|y|" splits into "x", "y" and "".
                    var dsmDataIDsArray = dsmDataIDString.Split('|');

                    foreach (var linkEntry in existingLinks)
                    {
                        foreach (var dsmDataID in dsmDataIDsArray)
                        {
                            if (!string.IsNullOrEmpty(dsmDataID))
                            {
                                t.AddLink(true, linkEntry.RelatedObjectType,
                                          linkEntry.RelatedObjectId,
                                          "BRADALIN_data_dsm_software#", dsmDataID, linkEntry.Relation);
                            }
                        }
                    }
                }

                // Removed after linking, so a second call for the same session adds no links.
                onChangeDSMDataId.Remove(sessionContext.SessionId());
            }
            }
        }

        /// <summary>
        /// Builds a link to the given object with an empty relation. getLinkEntry does the same
        /// from the instance's own BOName and RecId.
        /// </summary>
        public static LinkEntry getLinkToExistingObject(string BOName, string BORecId)
        {
            LinkEntry link = new LinkEntry();
            link.RelatedObjectType = BOName;
            link.RelatedObjectId = BORecId;
            link.Relation = "";

            return link;
        }

        public LinkEntry getLinkEntry()
        {
            LinkEntry link = new LinkEntry();
            link.RelatedObjectType = BOName;
            link.RelatedObjectId = RecId;
            link.Relation = "";

            return link;
        }

        /// <summary>
        /// The ObjectType is fixed and the ObjectId is set to a fixed literal. The fields come from
        /// MakeSoftwareDataFields.
        /// </summary>
        private static ObjectCommandData MakeSoftwareDataCommand(BradalinDefDSMSoftware softwareObject, List<LinkEntry> existingLinks)
        {
            ObjectCommandData o = new ObjectCommandData();

            string objectType = "BRADALIN_data_dsm_software#";
            o.ObjectType = objectType;
            o.ObjectId = "doesNotMatter";
            o.Fields = MakeSoftwareDataFields(softwareObject);
            o.LinkToExistent = existingLinks;

            return o;
        }

        /// <summary>
        /// Returns null unless both DSMSoftwareLink_RecID and DSMSoftwareLink_Category exist and
        /// are non-null. Both values are turned into strings before the query.
        /// </summary>
        public static BradalinDefDSMSoftware GetSoftware(ISessionContext context, Dictionary<string, object> objectValues)
        {
            if (objectValues.TryGetValue("DSMSoftwareLink_RecID", out var recID) && recID != null &&
                objectValues.TryGetValue("DSMSoftwareLink_Category", out var cat) && cat != null)
            {
                var recId = recID.ToString();
                var boName = cat.ToString();
                return GetSoftware(recId, boName, context);
            }
            return null;
        }
        /// <summary>
        /// Matches on the table's primary key. SingleOrDefault gives null when no row matches and
        /// throws when more than one does. BOName is normalized through ToProperBOType. A null
        /// IsApprovalRequired becomes false. The connection is disposed once the select completes.
        /// </summary>
        public static BradalinDefDSMSoftware GetSoftware(string recId, string boName, ISessionContext context)
        {
            BradalinDefDSMSoftware softwareDSM = null;
            ObjectQuery query = new ObjectQuery(context, false);
            var t = query.AddTable("BRADALIN_def_dsm_software#");
            query.AddWhere(r => r.of[t.TableKey,t.Table.PrimaryKeyFieldRef] == recId);
            query.AddField(t.TableKey, t.Table.PrimaryKeyFieldRef);
            query.AddFields(t.TableKey, new string[] { "Revision", "DSMId", "Name", "BRADALIN_def_dsm_softwareType",
                                                            "Description", "IsApprovalRequired"});
            using (IConnection dataBase = query.Connection = new Connection(context))
            {
                softwareDSM = query.Select(r => new BradalinDefDSMSoftware
                {
                    RecId = recId,
                    BOName = boName.ToProperBOType(),

                    //Optional
                    DSMSoftwareType = r.of[t.TableKey, "BRADALIN_def_dsm_softwareType"].FetchString(),
                    DSMId = r.of[t.TableKey, "DSMId"].FetchString(),
                    Name = r.of[t.TableKey, "Name"].FetchString(),
                    Description = r.of[t.TableKey, "Description"].FetchString(),
                    IsApprovalRequired = r.of[t.TableKey, "IsApprovalRequired"].FetchBool() ?? false
                }).SingleOrDefault();
            }
            return softwareDSM;
        }

        /// <summary>
        /// Builds six fields in a fixed order. IsApprovalRequired is written with bool.ToString,
        /// which gives "True" or "False". The definition's RecId goes into
        /// Bradalin_def_dsm_software_RecID, so the data object keeps a reference back to its
        /// definition.
        /// </summary>
        public static List<ObjectCommandDataFieldValue> MakeSoftwareDataFields(BradalinDefDSMSoftware softwareObject)
        {
            List<ObjectCommandDataFieldValue> taskInstallationFields = new List<ObjectCommandDataFieldValue>() { new ObjectCommandDataFieldValue() {
            Name = "Name",
            Value = softwareObject.Name
            },
            new ObjectCommandDataFieldValue()
            {
                Name = "DSMSoftwareType",
                Value = softwareObject.DSMSoftwareType
            },
            new ObjectCommandDataFieldValue()
            {
                Name = "DSMId",
                Value = softwareObject.DSMId
            },
             new ObjectCommandDataFieldValue()
             {
                 Name = "Bradalin_def_dsm_software_RecID",
                 Value = softwareObject.RecId
             },
             new ObjectCommandDataFieldValue()
             {
                 Name = "Description",
                 Value = softwareObject.Description
             },
             new ObjectCommandDataFieldValue()
             {
                 Name = "IsApprovalRequired",
                 Value = softwareObject.IsApprovalRequired.ToString()
             }
            };

            return taskInstallationFields;
        }
    }


}
