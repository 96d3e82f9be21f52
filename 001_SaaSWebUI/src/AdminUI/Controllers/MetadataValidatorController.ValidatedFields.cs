/*
 * Brings the declared type and size of validated fields in table metadata into line with the field
 * that each validation list stores, then saves every table it changed. FixValidatedFieldType
 * adjusts DataType and FixValidatedFieldLength adjusts Length and Scale. Both walk the same
 * ValidatorData array in two passes of identical shape. The first pass edits the copy of the field
 * on a parent table (the ref cut at its first '#') or on the table named by the field's
 * SourceTableRef, then saves those tables. The second pass reloads the metadata and edits the
 * field on the reported table itself, then saves again. CreatedBy, LastModBy and entries whose
 * message mentions LoginID take the LoginID field of the current user table as their model, and
 * save failures come back as ErrorElement entries rather than exceptions.
 */
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Uno.Authentication.Owin;
using SaaS.WebUI.AdminUI.Controllers;
using HEAT.Form;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class MetadataValidatorController
    {
        /// <summary>
        /// The result holds the errors from PromoteValidatedFieldType followed by one ErrorElement
        /// per failed save, so an empty array means promotion reported nothing and every save
        /// returned Ok. The input array is read twice, once per pass, so each entry must give a
        /// table ref, a key that exists in that table's Fields, and a non-null Message in both
        /// passes.
        /// </summary>
        public ErrorElement[] FixValidatedFieldType(ValidatorData[] validatorDatas, ISessionContext sessionContext)
        {
            // The identity store yields the ref of the table holding the current user, whose
            // LoginID field is the model for user-stamp and login entries.
            var currentUserTableRef = new IdentityStore(sessionContext).CurrentUserTableRef;
            // This is read once through the read-only store and reused for every CreatedBy,
            // LastModBy or LoginID entry in both passes, so those fields all end up with the same
            // DataType as LoginID.
            var LoginIdType = Meta.Readonly.Get<TableMetaData>(currentUserTableRef, sessionContext).Fields["LoginID"].DataType;
            // Set again for each entry from its Message by a case-sensitive substring test. Any
            // message containing "LoginID" sends the entry down the login branch, even when the
            // field also has a validation list.
            bool loginId;
            var errorElementList = new List<SaaS.WebUI.AdminUI.Controllers.ErrorElement>();
            // Promotion runs before either pass, so its error entries come first in the returned
            // list, ahead of any save errors added below.
            var datatypePromotes = PromoteValidatedFieldType(validatorDatas, sessionContext);
            // find the data type of every table and its corresponding validated fields list
            // make a judgement to update the data type if it is necessary
            if (datatypePromotes.Length != 0)
            {
                // Promotion errors are kept but do not stop the passes below from running.
                errorElementList.AddRange(datatypePromotes);
            }
            string tableRef;
            string jsonIdValue;
            // Maps a parent table ref to the field keys already edited on it in pass one. A parent
            // field reported through several child tables is therefore changed only once. Pass two
            // also consults this map to skip top-level fields that were already handled.
            var processedParentForDataTypeTableRef = new Dictionary<string, Dictionary<string, bool>>();
            // Maps a source table ref to the source field names already edited in pass one; it
            // deduplicates in the same way as the parent map.
            var processedSourceTableRef = new Dictionary<string, Dictionary<string, bool>>();
            // Parent tables queued for saving after pass one; as a HashSet, each ref is saved at
            // most once however many of its fields changed.
            var modifiedParentTableRef = new HashSet<string>();
            // Source tables queued for saving after pass one, in a second loop that runs after the
            // parent saves.
            var modifiedForSourceTableRef = new HashSet<string>();
            // Tables queued for saving after pass two; it is filled only by the second walk over
            // the input.
            var modifiedTableRef = new HashSet<string>();
            // Cache of writable TableMetaData by ref for the current pass. Edits are made on these
            // cached objects, and the save loops hand the same objects to the save call, so any
            // change to a table has to be made on the object held here or it is not written.
            var tableMetaDatas = new Dictionary<string, TableMetaData>();

            // Pass one only edits copies of a field that live on another table, either the parent
            // of a child table or the table named by SourceTableRef.
            foreach (ValidatorData data in validatorDatas)
            {
                tableRef = data.TableRef;
                jsonIdValue = data.JsonIdValue;
                // The login flag is taken from the validator message for this entry, not from the
                // field itself.
                loginId = data.Message.Contains("LoginID");
                // The first entry for a table loads it, and later entries for the same table reuse
                // that object, so their edits accumulate on one instance before it is saved.
                if (!tableMetaDatas.ContainsKey(tableRef))
                {
                    var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                    tableMetaDatas[tableRef] = tableMetaData;
                }
                var tableMetaTest = tableMetaDatas[tableRef];
                // The reported key is looked up on the reported table even when the edit will land
                // on a parent or source table.
                var fieldMetaDataTest = tableMetaTest.Fields[jsonIdValue];
                // Only three kinds of entry are handled: a key listed in ValidatedFields, the
                // user-stamp fields CreatedBy and LastModBy, or an entry whose message names
                // LoginID. Any other entry is passed over in both passes.
                if (tableMetaTest.ValidatedFields.ContainsKey(jsonIdValue)
                    || (fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                    || loginId)
                {
                    FieldMetaData sourceFldMetadata;
                    // Only validated fields have a validation list to compare against. For
                    // user-stamp and login entries sourceFldMetadata stays null, and the code
                    // below relies on their login branch being taken so the null is never read.
                    if (!(fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                    && !loginId)
                    {
                        // The chain runs from the validator ref to its ValidationListDefinition
                        // and then to the table and field that the list stores as its value.
                        var validationRef = tableMetaTest.ValidatedFields[jsonIdValue].ValidatorRef;
                        var validationListDefinition = Meta.Readonly.Get<ValidationListDefinition>(validationRef, sessionContext);
                        // This source table is fetched straight from the writable store and not
                        // put in the cache, so it serves only as the model to copy from and is
                        // never passed to a save here.
                        sourceFldMetadata = Meta.Writable.Get<TableMetaData>(validationListDefinition.TableRef, sessionContext)
                           .Fields[validationListDefinition.StoreValue.FieldRef];
                    }
                    else
                    {
                        // Null marks an entry that takes its type from LoginIdType instead of from
                        // a validation source.
                        sourceFldMetadata = null;
                    }

                    // A ref ending in '#' is treated as a top-level table. Any other ref is
                    // treated as a child table whose parent is the prefix up to and including the
                    // first '#'.
                    if (!tableRef.EndsWith("#"))
                    {
                        // For example, "Task#Child" has its '#' at index 4, so Substring(0, 5)
                        // gives the parent ref "Task#".
                        string parentTableRefTest = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                        TableMetaData parentTableMetaDataTest;
                        // The parent goes into the same cache, so later entries with the same
                        // parent and the save loop all share one writable object.
                        if (!tableMetaDatas.ContainsKey(parentTableRefTest))
                        {
                            parentTableMetaDataTest = Meta.Writable.Get<TableMetaData>(parentTableRefTest, sessionContext);
                            tableMetaDatas[parentTableRefTest] = parentTableMetaDataTest;
                        }
                        else
                        {
                            parentTableMetaDataTest = tableMetaDatas[parentTableRefTest];
                        }

                        // The parent's copy is edited only when the parent also defines a field
                        // under the same key; otherwise the child's own field is left for pass
                        // two.
                        if (parentTableMetaDataTest.Fields.ContainsKey(jsonIdValue))
                        {
                            // Editing is skipped when an earlier entry already handled this parent
                            // and key, but the marking and queueing below still run.
                            if (!processedParentForDataTypeTableRef.ContainsKey(parentTableRefTest) || !processedParentForDataTypeTableRef[parentTableRefTest].ContainsKey(jsonIdValue))
                            {
                                var targetFldMetadata = parentTableMetaDataTest.Fields[jsonIdValue];
                                // The name tested is the parent field's own name, so a parent
                                // field called CreatedBy or LastModBy also takes LoginIdType, as
                                // does any entry flagged as login.
                                if ((targetFldMetadata.FieldName.Equals("CreatedBy") || targetFldMetadata.FieldName.Equals("LastModBy"))
                                    || loginId)
                                {
                                    targetFldMetadata.DataType = LoginIdType;
                                }
                                else
                                {
                                    // A string type is widened only to the Guid type of the same
                                    // width: String to Guid, ShortString to ShortGuid, BigString
                                    // to BigGuid. Any other pairing leaves the type as it is.
                                    if ((targetFldMetadata.DataType == DBDataType.DBString && sourceFldMetadata.DataType == DBDataType.DBGuid)
                                    || ((targetFldMetadata.DataType == DBDataType.DBShortString && sourceFldMetadata.DataType == DBDataType.DBShortGuid)
                                    || (targetFldMetadata.DataType == DBDataType.DBBigString && sourceFldMetadata.DataType == DBDataType.DBBigGuid)))
                                    {
                                        targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                    }

                                    // A source that is the RecId field stored as ShortString
                                    // overrides the target's type whatever it was. The target is
                                    // then ShortString, so none of the numeric checks below match
                                    // it.
                                    if (sourceFldMetadata.FieldName == "RecId" && sourceFldMetadata.DataType == DBDataType.DBShortString)
                                    {
                                        targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                    }

                                    // The four numeric checks form an ordered ladder: Decimal,
                                    // BigDecimal, Picklist, Reference, ShortDecimal. They run in
                                    // sequence and each copies the source type, so a target moves
                                    // up to the source type when the source sits later in that
                                    // order and keeps its own type otherwise. For example, a
                                    // Decimal target with a Picklist source becomes Picklist, and
                                    // the later checks see a Picklist source, so nothing else
                                    // changes.
                                    if (targetFldMetadata.DataType == DBDataType.DBDecimal)
                                    {
                                        if (sourceFldMetadata.DataType == DBDataType.DBBigDecimal ||
                                            sourceFldMetadata.DataType == DBDataType.DBPicklist ||
                                            sourceFldMetadata.DataType == DBDataType.DBReference ||
                                            sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                        {
                                            targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                        }
                                    }

                                    // A target that is already BigDecimal, or that the block above
                                    // just made BigDecimal, moves only to a type later on the
                                    // ladder.
                                    if (targetFldMetadata.DataType == DBDataType.DBBigDecimal)
                                    {
                                        if (sourceFldMetadata.DataType == DBDataType.DBPicklist ||
                                            sourceFldMetadata.DataType == DBDataType.DBReference ||
                                            sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                        {
                                            targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                        }
                                    }

                                    // A Picklist target with a BigDecimal or Decimal source stays
                                    // Picklist, because only Reference and ShortDecimal rank
                                    // later.
                                    if (targetFldMetadata.DataType == DBDataType.DBPicklist)
                                    {
                                        if (sourceFldMetadata.DataType == DBDataType.DBReference ||
                                            sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                        {
                                            targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                        }
                                    }

                                    // The top of the ladder: only a ShortDecimal source can move a
                                    // Reference target.
                                    if (targetFldMetadata.DataType == DBDataType.DBReference &&
                                        sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                    {
                                        targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                    }
                                }
                            }

                            // Marking runs whether or not an edit was made, so the pair counts as
                            // processed for every later entry and for the pass-two skip test.
                            if (!processedParentForDataTypeTableRef.ContainsKey(parentTableRefTest))
                            {
                                processedParentForDataTypeTableRef[parentTableRefTest] = new Dictionary<string, bool>();
                            }
                            if (!processedParentForDataTypeTableRef[parentTableRefTest].ContainsKey(jsonIdValue))
                            {
                                processedParentForDataTypeTableRef[parentTableRefTest][jsonIdValue] = true;
                            }
                            // The parent is queued whenever it defines the key, even when the edit
                            // was skipped above or left the type unchanged, so it is saved anyway.
                            if (!modifiedParentTableRef.Contains(parentTableRefTest))
                            {
                                modifiedParentTableRef.Add(parentTableRefTest);
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(fieldMetaDataTest.SourceTableRef))
                    {
                        // A top-level table whose field names a SourceTableRef has the field
                        // SourceFieldName on that source table edited instead, deduplicated by
                        // source table and field name.
                        if (!processedSourceTableRef.ContainsKey(fieldMetaDataTest.SourceTableRef) || !processedSourceTableRef[fieldMetaDataTest.SourceTableRef].ContainsKey(fieldMetaDataTest.SourceFieldName))
                        {
                            TableMetaData sourceTableMetaDataTest2;
                            // The source table is cached, so the object edited here is the same
                            // one the source save loop writes later.
                            if (!tableMetaDatas.ContainsKey(fieldMetaDataTest.SourceTableRef))
                            {
                                sourceTableMetaDataTest2 = Meta.Writable.Get<TableMetaData>(fieldMetaDataTest.SourceTableRef, sessionContext);
                                tableMetaDatas[fieldMetaDataTest.SourceTableRef] = sourceTableMetaDataTest2;
                            }
                            else
                            {
                                sourceTableMetaDataTest2 = tableMetaDatas[fieldMetaDataTest.SourceTableRef];
                            }

                            // The lookup uses SourceFieldName as the key, so that name must also
                            // be a key in the source table's Fields.
                            var targetSrcFldMetadata = sourceTableMetaDataTest2.Fields[fieldMetaDataTest.SourceFieldName];

                            // The login rule here considers the source-side field's name, the
                            // reported field's name and the login flag; any one of them is enough
                            // to set LoginIdType.
                            if ((targetSrcFldMetadata.FieldName.Equals("CreatedBy") || targetSrcFldMetadata.FieldName.Equals("LastModBy"))
                            || (fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                            || loginId)
                            {
                                targetSrcFldMetadata.DataType = LoginIdType;
                            }
                            else
                            {
                                // The Guid, RecId and numeric-ladder rules are the same as for a
                                // parent field, applied here to the source-side field.
                                if ((targetSrcFldMetadata.DataType == DBDataType.DBString && sourceFldMetadata.DataType == DBDataType.DBGuid)
                                   || ((targetSrcFldMetadata.DataType == DBDataType.DBShortString && sourceFldMetadata.DataType == DBDataType.DBShortGuid)
                                   || (targetSrcFldMetadata.DataType == DBDataType.DBBigString && sourceFldMetadata.DataType == DBDataType.DBBigGuid)))
                                {
                                    targetSrcFldMetadata.DataType = sourceFldMetadata.DataType;
                                }

                                if (sourceFldMetadata.FieldName == "RecId" && sourceFldMetadata.DataType == DBDataType.DBShortString)
                                {
                                    targetSrcFldMetadata.DataType = sourceFldMetadata.DataType;
                                }

                                if (targetSrcFldMetadata.DataType == DBDataType.DBDecimal)
                                {
                                    if (sourceFldMetadata.DataType == DBDataType.DBBigDecimal ||
                                        sourceFldMetadata.DataType == DBDataType.DBPicklist ||
                                        sourceFldMetadata.DataType == DBDataType.DBReference ||
                                        sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                    {
                                        targetSrcFldMetadata.DataType = sourceFldMetadata.DataType;
                                    }
                                }

                                if (targetSrcFldMetadata.DataType == DBDataType.DBBigDecimal)
                                {
                                    if (sourceFldMetadata.DataType == DBDataType.DBPicklist ||
                                        sourceFldMetadata.DataType == DBDataType.DBReference ||
                                        sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                    {
                                        targetSrcFldMetadata.DataType = sourceFldMetadata.DataType;
                                    }
                                }

                                if (targetSrcFldMetadata.DataType == DBDataType.DBPicklist)
                                {
                                    if (sourceFldMetadata.DataType == DBDataType.DBReference ||
                                        sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                    {
                                        targetSrcFldMetadata.DataType = sourceFldMetadata.DataType;
                                    }
                                }

                                if (targetSrcFldMetadata.DataType == DBDataType.DBReference &&
                                    sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                {
                                    targetSrcFldMetadata.DataType = sourceFldMetadata.DataType;
                                }
                            }

                            // Unlike the parent branch, marking and queueing happen only when the
                            // edit actually ran, inside the dedup check.
                            if (!processedSourceTableRef.ContainsKey(fieldMetaDataTest.SourceTableRef))
                            {
                                processedSourceTableRef[fieldMetaDataTest.SourceTableRef] = new Dictionary<string, bool>();
                            }
                            if (!processedSourceTableRef[fieldMetaDataTest.SourceTableRef].ContainsKey(fieldMetaDataTest.SourceFieldName))
                            {
                                processedSourceTableRef[fieldMetaDataTest.SourceTableRef][fieldMetaDataTest.SourceFieldName] = true;
                            }

                            // The source table is queued for the second save loop.
                            if (!modifiedForSourceTableRef.Contains(fieldMetaDataTest.SourceTableRef))
                            {
                                modifiedForSourceTableRef.Add(fieldMetaDataTest.SourceTableRef);
                            }
                        }
                    }
                }

            }

            // Parent tables are saved first. For each one, an info message naming the table is
            // logged, and the cached object is saved with its own LastModified passed in both
            // stamp positions. On failure an ErrorElement is added with an empty second argument
            // and the save errors joined with no separator. One failed save does not stop the
            // loop.
            foreach (var tableRefTest in modifiedParentTableRef)
            {
                var message = string.Format("Autofix:Updating tableRef '{0}'", tableRefTest);
                _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator,
                    LoggingContext.FromSessionContext(sessionContext), message);
                // The object saved is the cached instance, carrying every edit made to this table
                // during the pass.
                var saveResult = BusinessObjectCtrl.SaveBusinessObject(sessionContext, tableMetaDatas[tableRefTest], new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(),
                                        tableMetaDatas[tableRefTest].LastModified,
                                        tableMetaDatas[tableRefTest].LastModified, false, "DoNothing");
                // Only failures add to the result; a successful save leaves no trace in the
                // returned array.
                if (!saveResult.Ok)
                    errorElementList.Add(new SaaS.WebUI.AdminUI.Controllers.ErrorElement(tableRefTest, "", string.Concat(saveResult.Errors.ToArray())));
            }

            // Source tables are saved after the parent tables. A ref present in both sets is saved
            // once in each loop, using the same cached object.
            foreach (var tableRefTest in modifiedForSourceTableRef)
            {
                var message = string.Format("Autofix:Updating tableRef '{0}'", tableRefTest);
                _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator,
                    LoggingContext.FromSessionContext(sessionContext), message);
                var saveResult = BusinessObjectCtrl.SaveBusinessObject(sessionContext, tableMetaDatas[tableRefTest], new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(),
                                        tableMetaDatas[tableRefTest].LastModified,
                                        tableMetaDatas[tableRefTest].LastModified, false, "DoNothing");
                if (!saveResult.Ok)
                    errorElementList.Add(new SaaS.WebUI.AdminUI.Controllers.ErrorElement(tableRefTest, "", string.Concat(saveResult.Errors.ToArray())));
            }

            // Discards every object from pass one, so pass two loads fresh writable metadata after
            // the saves above instead of editing objects that were already saved.
            tableMetaDatas.Clear();

            // Pass two edits the reported field on its own table for entries whose change was not
            // made on a parent copy or source copy in pass one.
            foreach (ValidatorData data in validatorDatas)
            {
                tableRef = data.TableRef;
                jsonIdValue = data.JsonIdValue;
                loginId = data.Message.Contains("LoginID");
                if (!tableMetaDatas.ContainsKey(tableRef))
                {
                    // This is a fresh load, so it reflects whatever the pass-one saves stored for
                    // this table.
                    var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                    tableMetaDatas[tableRef] = tableMetaData;
                }
                var tableMetaTest = tableMetaDatas[tableRef];
                var fieldMetaDataTest = tableMetaTest.Fields[jsonIdValue];
                if (tableMetaTest.ValidatedFields.ContainsKey(jsonIdValue)
                    || (fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                    || loginId)
                {
                    FieldMetaData sourceFldMetadata;
                    if (!(fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                    && !loginId)
                    {
                        var validationRef = tableMetaTest.ValidatedFields[jsonIdValue].ValidatorRef;
                        var validationListDefinition = Meta.Readonly.Get<ValidationListDefinition>(validationRef, sessionContext);
                        sourceFldMetadata = Meta.Writable.Get<TableMetaData>(validationListDefinition.TableRef, sessionContext)
                           .Fields[validationListDefinition.StoreValue.FieldRef];
                    }
                    else
                    {
                        sourceFldMetadata = null;
                    }

                    // Child versus top-level is decided by the trailing '#' exactly as in pass
                    // one.
                    if (!tableRef.EndsWith("#"))
                    {
                        // The parent ref comes from the same prefix rule; here it is needed only
                        // to test whether the parent defines the key.
                        string parentTableRefTest = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                        TableMetaData parentTableMetaDataTest;
                        if (!tableMetaDatas.ContainsKey(parentTableRefTest))
                        {
                            parentTableMetaDataTest = Meta.Writable.Get<TableMetaData>(parentTableRefTest, sessionContext);
                            tableMetaDatas[parentTableRefTest] = parentTableMetaDataTest;
                        }
                        else
                        {
                            parentTableMetaDataTest = tableMetaDatas[parentTableRefTest];
                        }

                        // This is the opposite test to pass one. The child's own field is edited
                        // only when the parent lacks the key; when the parent has it, pass one
                        // already changed the parent copy and this entry is left alone.
                        if (!parentTableMetaDataTest.Fields.ContainsKey(jsonIdValue))
                        {
                            // This is an alias of the cached child field, so the edits below land
                            // on the object that the pass-two save loop writes.
                            var targetFldMetadata = fieldMetaDataTest;
                            if ((targetFldMetadata.FieldName.Equals("CreatedBy") || targetFldMetadata.FieldName.Equals("LastModBy"))
                                || loginId)
                            {
                                // Login and user-stamp fields on a child table take LoginIdType
                                // directly.
                                targetFldMetadata.DataType = LoginIdType;
                            }
                            else
                            {
                                // The same Guid, RecId and numeric-ladder rules as in pass one now
                                // apply to the child field itself.
                                if ((targetFldMetadata.DataType == DBDataType.DBString && sourceFldMetadata.DataType == DBDataType.DBGuid)
                                    || ((targetFldMetadata.DataType == DBDataType.DBShortString && sourceFldMetadata.DataType == DBDataType.DBShortGuid)
                                    || (targetFldMetadata.DataType == DBDataType.DBBigString && sourceFldMetadata.DataType == DBDataType.DBBigGuid)))
                                {
                                    targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                }

                                if (sourceFldMetadata.FieldName == "RecId" && sourceFldMetadata.DataType == DBDataType.DBShortString)
                                {
                                    targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                }

                                if (targetFldMetadata.DataType == DBDataType.DBDecimal)
                                {
                                    if (sourceFldMetadata.DataType == DBDataType.DBBigDecimal ||
                                        sourceFldMetadata.DataType == DBDataType.DBPicklist ||
                                        sourceFldMetadata.DataType == DBDataType.DBReference ||
                                        sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                    {
                                        targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                    }
                                }

                                if (targetFldMetadata.DataType == DBDataType.DBBigDecimal)
                                {
                                    if (sourceFldMetadata.DataType == DBDataType.DBPicklist ||
                                        sourceFldMetadata.DataType == DBDataType.DBReference ||
                                        sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                    {
                                        targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                    }
                                }

                                if (targetFldMetadata.DataType == DBDataType.DBPicklist)
                                {
                                    if (sourceFldMetadata.DataType == DBDataType.DBReference ||
                                        sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                    {
                                        targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                    }
                                }

                                if (targetFldMetadata.DataType == DBDataType.DBReference &&
                                    sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                {
                                    targetFldMetadata.DataType = sourceFldMetadata.DataType;
                                }
                            }
                            // The child table is queued for the pass-two save; the parent, loaded
                            // only for the key test, is not queued.
                            if (!modifiedTableRef.Contains(tableRef))
                            {
                                modifiedTableRef.Add(tableRef);
                            }
                        }
                    }
                    else if (string.IsNullOrEmpty(fieldMetaDataTest.SourceTableRef)
                        && !(processedParentForDataTypeTableRef.ContainsKey(tableRef) && processedParentForDataTypeTableRef[tableRef].ContainsKey(jsonIdValue))
                        && !(processedSourceTableRef.ContainsKey(tableRef) && processedSourceTableRef[tableRef].ContainsKey(jsonIdValue)))
                    {
                        // This branch is reached for a top-level table only when the field has no
                        // SourceTableRef and its table and key were recorded in neither processed
                        // map. A top-level field already edited as some entry's parent copy in
                        // pass one is therefore not edited a second time.
                        if ((fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                            || loginId)
                        {
                            fieldMetaDataTest.DataType = LoginIdType;
                        }
                        else
                        {
                            // The same type rules are applied to the top-level field itself.
                            if ((fieldMetaDataTest.DataType == DBDataType.DBString && sourceFldMetadata.DataType == DBDataType.DBGuid)
                                   || ((fieldMetaDataTest.DataType == DBDataType.DBShortString && sourceFldMetadata.DataType == DBDataType.DBShortGuid)
                                   || (fieldMetaDataTest.DataType == DBDataType.DBBigString && sourceFldMetadata.DataType == DBDataType.DBBigGuid)))
                            {
                                fieldMetaDataTest.DataType = sourceFldMetadata.DataType;
                            }

                            if (sourceFldMetadata.FieldName == "RecId" && sourceFldMetadata.DataType == DBDataType.DBShortString)
                            {
                                fieldMetaDataTest.DataType = sourceFldMetadata.DataType;
                            }

                            if (fieldMetaDataTest.DataType == DBDataType.DBDecimal)
                            {
                                if (sourceFldMetadata.DataType == DBDataType.DBBigDecimal ||
                                    sourceFldMetadata.DataType == DBDataType.DBPicklist ||
                                    sourceFldMetadata.DataType == DBDataType.DBReference ||
                                    sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                {
                                    fieldMetaDataTest.DataType = sourceFldMetadata.DataType;
                                }
                            }

                            if (fieldMetaDataTest.DataType == DBDataType.DBBigDecimal)
                            {
                                if (sourceFldMetadata.DataType == DBDataType.DBPicklist ||
                                    sourceFldMetadata.DataType == DBDataType.DBReference ||
                                    sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                {
                                    fieldMetaDataTest.DataType = sourceFldMetadata.DataType;
                                }
                            }

                            if (fieldMetaDataTest.DataType == DBDataType.DBPicklist)
                            {
                                if (sourceFldMetadata.DataType == DBDataType.DBReference ||
                                    sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                                {
                                    fieldMetaDataTest.DataType = sourceFldMetadata.DataType;
                                }
                            }

                            if (fieldMetaDataTest.DataType == DBDataType.DBReference &&
                                sourceFldMetadata.DataType == DBDataType.DBShortDecimal)
                            {
                                fieldMetaDataTest.DataType = sourceFldMetadata.DataType;
                            }
                        }
                        // The top-level table is queued only when this branch ran.
                        if (!modifiedTableRef.Contains(tableRef))
                        {
                            modifiedTableRef.Add(tableRef);
                        }
                    }
                }
            }

            // Pass-two tables are saved with the same call, logging and error handling as in pass
            // one, and their errors follow the pass-one save errors.
            foreach (var tableRefTest in modifiedTableRef)
            {
                var message = string.Format("Autofix:Updating tableRef '{0}'", tableRefTest);
                _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator,
                    LoggingContext.FromSessionContext(sessionContext), message);
                var saveResult = BusinessObjectCtrl.SaveBusinessObject(sessionContext, tableMetaDatas[tableRefTest], new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(),
                                        tableMetaDatas[tableRefTest].LastModified,
                                        tableMetaDatas[tableRefTest].LastModified, false, "DoNothing");
                if (!saveResult.Ok)
                    errorElementList.Add(new SaaS.WebUI.AdminUI.Controllers.ErrorElement(tableRefTest, "", string.Concat(saveResult.Errors.ToArray())));
            }

            // The order in the result is promotion errors, then parent save errors, then source
            // save errors, then pass-two save errors.
            return errorElementList.ToArray();
        }

        /// <summary>
        /// This method mirrors FixValidatedFieldType step for step, with the same two passes, maps,
        /// dedup and queueing rules. It grows Length and Scale instead of changing DataType, and it
        /// does not run the promotion step, so its result holds only save errors.
        /// </summary>
        public ErrorElement[] FixValidatedFieldLength(ValidatorData[] validatorDatas, ISessionContext sessionContext)
        {
            var currentUserTableRef = new IdentityStore(sessionContext).CurrentUserTableRef;
            // The LoginID length on the current user table is read once and used for every
            // user-stamp and login entry.
            var LoginIdLength = Meta.Readonly.Get<TableMetaData>(currentUserTableRef, sessionContext).Fields["LoginID"].Length;
            bool loginId;
            var errorElementList = new List<SaaS.WebUI.AdminUI.Controllers.ErrorElement>();
            string tableRef;
            string jsonIdValue;
            // Same role as in the type method: parent ref mapped to the keys already edited in
            // pass one, which pass two also consults to skip those fields.
            var processedParentForDataTypeTableRef = new Dictionary<string, Dictionary<string, bool>>();
            var processedSourceTableRef = new Dictionary<string, Dictionary<string, bool>>();
            var modifiedParentTableRef = new HashSet<string>();
            var modifiedForSourceTableRef = new HashSet<string>();
            var modifiedTableRef = new HashSet<string>();
            // This cache holds the very objects that the save loops write, exactly as in the type
            // method.
            var tableMetaDatas = new Dictionary<string, TableMetaData>();

            // Pass one edits only copies on parent tables or on SourceTableRef tables, with the
            // same entry filter as the type method.
            foreach (ValidatorData data in validatorDatas)
            {
                tableRef = data.TableRef;
                jsonIdValue = data.JsonIdValue;
                loginId = data.Message.Contains("LoginID");
                if (!tableMetaDatas.ContainsKey(tableRef))
                {
                    var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                    tableMetaDatas[tableRef] = tableMetaData;
                }
                var tableMetaTest = tableMetaDatas[tableRef];
                var fieldMetaDataTest = tableMetaTest.Fields[jsonIdValue];
                // Entries that are not validated fields, not user stamps and not flagged as login
                // are ignored.
                if (tableMetaTest.ValidatedFields.ContainsKey(jsonIdValue)
                    || (fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                    || loginId)
                {
                    FieldMetaData sourceFldMetadata;
                    // A validation source is resolved only for real validated fields; login
                    // entries keep a null source and take the login branch below.
                    if (!(fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                    && !loginId)
                    {
                        var validationRef = tableMetaTest.ValidatedFields[jsonIdValue].ValidatorRef;
                        var validationListDefinition = Meta.Readonly.Get<ValidationListDefinition>(validationRef, sessionContext);
                        sourceFldMetadata = Meta.Writable.Get<TableMetaData>(validationListDefinition.TableRef, sessionContext)
                           .Fields[validationListDefinition.StoreValue.FieldRef];
                    }
                    else
                    {
                        sourceFldMetadata = null;
                    }

                    if (!tableRef.EndsWith("#"))
                    {
                        // The parent ref is the prefix through the first '#', for example
                        // "Task#Child" becomes "Task#".
                        string parentTableRefTest = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                        TableMetaData parentTableMetaDataTest;
                        if (!tableMetaDatas.ContainsKey(parentTableRefTest))
                        {
                            parentTableMetaDataTest = Meta.Writable.Get<TableMetaData>(parentTableRefTest, sessionContext);
                            tableMetaDatas[parentTableRefTest] = parentTableMetaDataTest;
                        }
                        else
                        {
                            parentTableMetaDataTest = tableMetaDatas[parentTableRefTest];
                        }

                        // The parent copy is edited only when the parent defines the same key.
                        if (parentTableMetaDataTest.Fields.ContainsKey(jsonIdValue))
                        {
                            // An earlier entry for the same parent and key blocks a second edit,
                            // but marking still follows.
                            if (!processedParentForDataTypeTableRef.ContainsKey(parentTableRefTest) || !processedParentForDataTypeTableRef[parentTableRefTest].ContainsKey(jsonIdValue))
                            {
                                var targetFldMetadata = parentTableMetaDataTest.Fields[jsonIdValue];
                                if ((targetFldMetadata.FieldName.Equals("CreatedBy") || targetFldMetadata.FieldName.Equals("LastModBy"))
                                    || loginId)
                                {
                                    // Login and user-stamp fields are set to LoginIdLength
                                    // outright, which can shrink a field as well as grow it,
                                    // unlike the promotion below.
                                    targetFldMetadata.Length = LoginIdLength;
                                }
                                // Length Promote
                                else
                                {
                                    // Length only grows: a target of 50 with a source of 100
                                    // becomes 100, while a target of 200 with a source of 100
                                    // stays 200.
                                    if (targetFldMetadata.Length < sourceFldMetadata.Length)
                                    {
                                        targetFldMetadata.Length = sourceFldMetadata.Length;
                                    }

                                    // Scale is compared only when the target type is one of the
                                    // six numeric or reference types listed; for string and other
                                    // types it is left as it is.
                                    if (targetFldMetadata.DataType == DBDataType.DBShortDecimal
                                        || targetFldMetadata.DataType == DBDataType.DBDecimal
                                        || targetFldMetadata.DataType == DBDataType.DBBigDecimal
                                        || targetFldMetadata.DataType == DBDataType.DBPicklist
                                        || targetFldMetadata.DataType == DBDataType.DBReference
                                        || targetFldMetadata.DataType == DBDataType
                                            .DBInterationReference)
                                    {
                                        // Scale also only grows: a target scale of 2 with a source
                                        // scale of 4 becomes 4.
                                        if (targetFldMetadata.Scale < sourceFldMetadata.Scale)
                                        {
                                            targetFldMetadata.Scale = sourceFldMetadata.Scale;
                                        }
                                    }
                                }
                            }

                            // Marking and queueing follow whenever the parent has the key, whether
                            // or not Length or Scale changed.
                            if (!processedParentForDataTypeTableRef.ContainsKey(parentTableRefTest))
                            {
                                processedParentForDataTypeTableRef[parentTableRefTest] = new Dictionary<string, bool>();
                            }
                            if (!processedParentForDataTypeTableRef[parentTableRefTest].ContainsKey(jsonIdValue))
                            {
                                processedParentForDataTypeTableRef[parentTableRefTest][jsonIdValue] = true;
                            }
                            // A parent queued here is saved once, before any source table.
                            if (!modifiedParentTableRef.Contains(parentTableRefTest))
                            {
                                modifiedParentTableRef.Add(parentTableRefTest);
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(fieldMetaDataTest.SourceTableRef))
                    {
                        // For top-level tables with a SourceTableRef, the source-side field is the
                        // one enlarged, deduplicated by source table and field name.
                        if (!processedSourceTableRef.ContainsKey(fieldMetaDataTest.SourceTableRef) || !processedSourceTableRef[fieldMetaDataTest.SourceTableRef].ContainsKey(fieldMetaDataTest.SourceFieldName))
                        {
                            TableMetaData sourceTableMetaDataTest2;
                            if (!tableMetaDatas.ContainsKey(fieldMetaDataTest.SourceTableRef))
                            {
                                sourceTableMetaDataTest2 = Meta.Writable.Get<TableMetaData>(fieldMetaDataTest.SourceTableRef, sessionContext);
                                tableMetaDatas[fieldMetaDataTest.SourceTableRef] = sourceTableMetaDataTest2;
                            }
                            else
                            {
                                sourceTableMetaDataTest2 = tableMetaDatas[fieldMetaDataTest.SourceTableRef];
                            }

                            // The source field is looked up by SourceFieldName, which must exist
                            // in the source table's Fields.
                            var targetSrcFldMetadata = sourceTableMetaDataTest2.Fields[fieldMetaDataTest.SourceFieldName];

                            // Any of the three login conditions sets the source-side field to
                            // LoginIdLength.
                            if ((targetSrcFldMetadata.FieldName.Equals("CreatedBy") || targetSrcFldMetadata.FieldName.Equals("LastModBy"))
                            || (fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                            || loginId)
                            {
                                targetSrcFldMetadata.Length = LoginIdLength;
                            }
                            // Length Promote
                            else
                            {
                                // This applies the same grow-only rules for Length and Scale to
                                // the source-side field.
                                if (targetSrcFldMetadata.Length < sourceFldMetadata.Length)
                                {
                                    targetSrcFldMetadata.Length = sourceFldMetadata.Length;
                                }

                                if (targetSrcFldMetadata.DataType == DBDataType.DBShortDecimal
                                    || targetSrcFldMetadata.DataType == DBDataType.DBDecimal
                                    || targetSrcFldMetadata.DataType == DBDataType.DBBigDecimal
                                    || targetSrcFldMetadata.DataType == DBDataType.DBPicklist
                                    || targetSrcFldMetadata.DataType == DBDataType.DBReference
                                    || targetSrcFldMetadata.DataType == DBDataType
                                        .DBInterationReference)
                                {
                                    if (targetSrcFldMetadata.Scale < sourceFldMetadata.Scale)
                                    {
                                        targetSrcFldMetadata.Scale = sourceFldMetadata.Scale;
                                    }
                                }
                            }

                            // The source table is marked and queued only when its edit ran, inside
                            // the dedup check.
                            if (!processedSourceTableRef.ContainsKey(fieldMetaDataTest.SourceTableRef))
                            {
                                processedSourceTableRef[fieldMetaDataTest.SourceTableRef] = new Dictionary<string, bool>();
                            }
                            if (!processedSourceTableRef[fieldMetaDataTest.SourceTableRef].ContainsKey(fieldMetaDataTest.SourceFieldName))
                            {
                                processedSourceTableRef[fieldMetaDataTest.SourceTableRef][fieldMetaDataTest.SourceFieldName] = true;
                            }

                            if (!modifiedForSourceTableRef.Contains(fieldMetaDataTest.SourceTableRef))
                            {
                                modifiedForSourceTableRef.Add(fieldMetaDataTest.SourceTableRef);
                            }
                        }
                    }
                }

            }

            // Parent tables are saved first, with the same logging and the same collection of
            // failures as in the type method.
            foreach (var tableRefTest in modifiedParentTableRef)
            {
                var message = string.Format("Autofix:Updating tableRef '{0}'", tableRefTest);
                _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator,
                    LoggingContext.FromSessionContext(sessionContext), message);
                var saveResult = BusinessObjectCtrl.SaveBusinessObject(sessionContext, tableMetaDatas[tableRefTest], new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(),
                                        tableMetaDatas[tableRefTest].LastModified,
                                        tableMetaDatas[tableRefTest].LastModified, false, "DoNothing");
                if (!saveResult.Ok)
                    errorElementList.Add(new SaaS.WebUI.AdminUI.Controllers.ErrorElement(tableRefTest, "", string.Concat(saveResult.Errors.ToArray())));
            }

            // Source tables are saved next; a ref present in both sets is saved in both loops.
            foreach (var tableRefTest in modifiedForSourceTableRef)
            {
                var message = string.Format("Autofix:Updating tableRef '{0}'", tableRefTest);
                _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator,
                    LoggingContext.FromSessionContext(sessionContext), message);
                var saveResult = BusinessObjectCtrl.SaveBusinessObject(sessionContext, tableMetaDatas[tableRefTest], new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(),
                                        tableMetaDatas[tableRefTest].LastModified,
                                        tableMetaDatas[tableRefTest].LastModified, false, "DoNothing");
                if (!saveResult.Ok)
                    errorElementList.Add(new SaaS.WebUI.AdminUI.Controllers.ErrorElement(tableRefTest, "", string.Concat(saveResult.Errors.ToArray())));
            }

            // Discards the pass-one objects so pass two starts from freshly loaded metadata.
            tableMetaDatas.Clear();

            // Pass two enlarges the reported field itself when no parent copy or source copy took
            // the change.
            foreach (ValidatorData data in validatorDatas)
            {
                tableRef = data.TableRef;
                jsonIdValue = data.JsonIdValue;
                loginId = data.Message.Contains("LoginID");
                if (!tableMetaDatas.ContainsKey(tableRef))
                {
                    var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                    tableMetaDatas[tableRef] = tableMetaData;
                }
                var tableMetaTest = tableMetaDatas[tableRef];
                var fieldMetaDataTest = tableMetaTest.Fields[jsonIdValue];
                if (tableMetaTest.ValidatedFields.ContainsKey(jsonIdValue)
                    || (fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                    || loginId)
                {
                    FieldMetaData sourceFldMetadata;
                    if (!(fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                    && !loginId)
                    {
                        var validationRef = tableMetaTest.ValidatedFields[jsonIdValue].ValidatorRef;
                        var validationListDefinition = Meta.Readonly.Get<ValidationListDefinition>(validationRef, sessionContext);
                        sourceFldMetadata = Meta.Writable.Get<TableMetaData>(validationListDefinition.TableRef, sessionContext)
                           .Fields[validationListDefinition.StoreValue.FieldRef];
                    }
                    else
                    {
                        sourceFldMetadata = null;
                    }

                    if (!tableRef.EndsWith("#"))
                    {
                        string parentTableRefTest = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                        TableMetaData parentTableMetaDataTest;
                        if (!tableMetaDatas.ContainsKey(parentTableRefTest))
                        {
                            parentTableMetaDataTest = Meta.Writable.Get<TableMetaData>(parentTableRefTest, sessionContext);
                            tableMetaDatas[parentTableRefTest] = parentTableMetaDataTest;
                        }
                        else
                        {
                            parentTableMetaDataTest = tableMetaDatas[parentTableRefTest];
                        }

                        // The child field is edited only when its parent lacks the key, the
                        // opposite of the pass-one test.
                        if (!parentTableMetaDataTest.Fields.ContainsKey(jsonIdValue))
                        {
                            // An alias of the cached child field, so the save loop below writes
                            // these edits.
                            var targetFldMetadata = fieldMetaDataTest;
                            if ((targetFldMetadata.FieldName.Equals("CreatedBy") || targetFldMetadata.FieldName.Equals("LastModBy"))
                                || loginId)
                            {
                                // Child login and user-stamp fields are set to LoginIdLength
                                // directly.
                                targetFldMetadata.Length = LoginIdLength;
                            }
                            else
                            {
                                // Growth only, compared with the validation source's length.
                                if (targetFldMetadata.Length < sourceFldMetadata.Length)
                                {
                                    targetFldMetadata.Length = sourceFldMetadata.Length;
                                }

                                // Scale is raised only for the listed numeric and reference types.
                                if (targetFldMetadata.DataType == DBDataType.DBShortDecimal
                                    || targetFldMetadata.DataType == DBDataType.DBDecimal
                                    || targetFldMetadata.DataType == DBDataType.DBBigDecimal
                                    || targetFldMetadata.DataType == DBDataType.DBPicklist
                                    || targetFldMetadata.DataType == DBDataType.DBReference
                                    || targetFldMetadata.DataType == DBDataType
                                        .DBInterationReference)
                                {
                                    if (targetFldMetadata.Scale < sourceFldMetadata.Scale)
                                    {
                                        targetFldMetadata.Scale = sourceFldMetadata.Scale;
                                    }
                                }
                            }
                            // The child table is queued for the pass-two save.
                            if (!modifiedTableRef.Contains(tableRef))
                            {
                                modifiedTableRef.Add(tableRef);
                            }
                        }
                    }
                    else if (string.IsNullOrEmpty(fieldMetaDataTest.SourceTableRef)
                        && !(processedParentForDataTypeTableRef.ContainsKey(tableRef) && processedParentForDataTypeTableRef[tableRef].ContainsKey(jsonIdValue))
                        && !(processedSourceTableRef.ContainsKey(tableRef) && processedSourceTableRef[tableRef].ContainsKey(jsonIdValue)))
                    {
                        // A top-level field without a SourceTableRef is handled only if its table
                        // and key were recorded in neither pass-one map.
                        if ((fieldMetaDataTest.FieldName.Equals("CreatedBy") || fieldMetaDataTest.FieldName.Equals("LastModBy"))
                            || loginId)
                        {
                            fieldMetaDataTest.Length = LoginIdLength;
                        }
                        else
                        {
                            // The top-level field grows to the source length when it is shorter.
                            if (fieldMetaDataTest.Length < sourceFldMetadata.Length)
                            {
                                fieldMetaDataTest.Length = sourceFldMetadata.Length;
                            }

                            // Scale is raised under the same type list as the other branches.
                            if (fieldMetaDataTest.DataType == DBDataType.DBShortDecimal
                                || fieldMetaDataTest.DataType == DBDataType.DBDecimal
                                || fieldMetaDataTest.DataType == DBDataType.DBBigDecimal
                                || fieldMetaDataTest.DataType == DBDataType.DBPicklist
                                || fieldMetaDataTest.DataType == DBDataType.DBReference
                                || fieldMetaDataTest.DataType == DBDataType
                                    .DBInterationReference)
                            {
                                if (fieldMetaDataTest.Scale < sourceFldMetadata.Scale)
                                {
                                    fieldMetaDataTest.Scale = sourceFldMetadata.Scale;
                                }
                            }
                        }
                        // The top-level table is queued only when this branch ran.
                        if (!modifiedTableRef.Contains(tableRef))
                        {
                            modifiedTableRef.Add(tableRef);
                        }
                    }
                }
            }

            // Pass-two tables are saved in the same way, and their errors follow the pass-one
            // errors.
            foreach (var tableRefTest in modifiedTableRef)
            {
                var message = string.Format("Autofix:Updating tableRef '{0}'", tableRefTest);
                _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator,
                    LoggingContext.FromSessionContext(sessionContext), message);
                var saveResult = BusinessObjectCtrl.SaveBusinessObject(sessionContext, tableMetaDatas[tableRefTest], new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(),
                                        tableMetaDatas[tableRefTest].LastModified,
                                        tableMetaDatas[tableRefTest].LastModified, false, "DoNothing");
                if (!saveResult.Ok)
                    errorElementList.Add(new SaaS.WebUI.AdminUI.Controllers.ErrorElement(tableRefTest, "", string.Concat(saveResult.Errors.ToArray())));
            }

            // The order in the result is parent save errors, then source save errors, then
            // pass-two save errors.
            return errorElementList.ToArray();
        }

    }
}
