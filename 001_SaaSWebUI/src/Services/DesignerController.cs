/*
 * Saves form and list (grid) definitions edited in a designer, and builds the field trees and
 * control property lists that the designer shows. A form save turns the posted JSON into a
 * DesignerFormDef, checks admin rights, validates controls against the form's business object, and
 * checks the name and the LastModified conflict rule. It then inserts or updates the form, prunes
 * rule overrides for removed fields, and re-saves the table definition, all in one transaction. A
 * list save follows a similar path and can turn a rename into a delete plus insert. The read
 * helpers fill TableOrRef trees through FillFieldTreeData, then filter them by binary type or by
 * the commonly used flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using DataLayer;
using DataLayer.Extension;
using DataLayer.Enums;
using DataLayer.MapperObjects;
using DataLayer.Controllers;
using DataLayer.Security;
using ServiceManager.Logging;
using SaaS.DefinitionToStandardXml;
using SaaS.WebUI.Mvc;
using SaaS.WebUI.ThumbnailGenerator.controllers;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.ValidationList;
using HEAT.ValidationList.Controllers;
using VSCode.BPEngine.BpmChartTransfer;
using JsonReadWrite;
using HEAT.NavigationLink.Controllers;
using System.Text.RegularExpressions;
using HEAT.ScriptEditor;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.C._the_UI_Preferences;
using SaaS.WebUI.AdminUI.Controllers;
using DataLayer.Exceptions;

namespace SaaS.WebUI.Services
{
    public static partial class DesignerController
    {
        // --------------------------------------------------------
        // Form controller methods
        //
        public const string AddAction = "add";

        /// <summary>
        /// Deserializes changes.formDef into a DesignerFormDef and hands it to the overload below.
        /// The handler runs when a JSON value does not match its field's type. It acts only on
        /// ChildFieldMaxCount, which can arrive as a string: a non-empty string such as "5" becomes
        /// the int 5. An empty string, null or a non-string value is left as it is.
        /// </summary>
        public static UpdateDefResponse UpdateFormDef(FormChanges changes, string newName, string action, ISessionContext SessionContext)
        {
            return UpdateFormDef(
                 (AdminUI.Controllers.DesignerFormDef)JsonObject.JsonToObject(typeof(AdminUI.Controllers.DesignerFormDef), changes.formDef, null,
                 new EventHandler<TypedObjectJsonSink.InvalidValueTypeEventArgs>(
                 (s, e) =>
                 {
                     if (e.Field.Name == "ChildFieldMaxCount")
                     {
                         var value = e.Value as string;
                         // Convert.ToInt32 throws a FormatException for non-numeric text such as
                         // "abc", so only digit strings pass this conversion.
                         if (value != null && value.Length > 0)
                             e.Value = Convert.ToInt32(e.Value);
                     }
                 }))
                    , newName, action, SessionContext);
        }

        /// <summary>
        /// Performs the form save and reports the outcome in the response instead of throwing.
        /// Anything thrown inside the try, including validation, permission and ownership failures,
        /// becomes ok = false with the exception message. The rights check comes first and sits
        /// outside the try.
        /// </summary>
        public static UpdateDefResponse UpdateFormDef(AdminUI.Controllers.DesignerFormDef def, string newName, string action, ISessionContext SessionContext)
        {
            UpdateDefResponse result = new UpdateDefResponse { ok = true };

            if (!Authorization.CanRunAdminTool(SessionContext))
            {
                result.ok = false;
                result.message = S._S("You don't have rights to modify definitions");
                return result;
            }

            try
            {
                // Only the exact string "add" creates a form. Any other action, null included, is
                // treated as an update.
                Op op = action == AddAction ? Op.Create : Op.Update;

                // Throws an InvalidOperationException on the first missing list, business object
                // or relationship, or on any unknown field, so nothing is written for an invalid
                // form.
                ValidateFormChanges(def.FormMeta, SessionContext);

                newName = newName.Trim();

                FormMetaData formMeta = def.FormMeta;
                formMeta.Name = def.FormMeta.Name.Trim();

                // Allows word characters (letters, digits, underscore), whitespace, parentheses
                // and dots, one or more of them. "Incident (Copy).v2" passes, while
                // "Incident-Form" and an empty name fail. Both the target name and the form's own
                // name must pass.
                var validFormName = new Regex(@"^[\w\s().]+$");
                if (!validFormName.IsMatch(newName) || !validFormName.IsMatch(def.FormMeta.Name))
                {
                    return new UpdateDefResponse { ok = false, message = S._S("Form name must be non-empty and contain only contain alphanumeric characters, '.', '_', '(', or ')'") };
                }

                // The lookup uses the target name. On a create it finds a collision, and on an
                // update it finds the stored copy of the form being saved.
                FormMetaData existingFormMeta = Meta.Readonly.Get<FormMetaData>(newName, SessionContext);

                if (existingFormMeta != null)
                {
                    // An existing form under newName is rejected when creating, or when the posted
                    // form carries another name. An update can therefore succeed only when the
                    // form's name equals newName: a differing name is rejected here if newName is
                    // taken, and as not found below if it is free.
                    if (def.FormMeta.Name != newName || op == Op.Create)
                    {
                        return new UpdateDefResponse { ok = false, message = string.Format(S._S("Form definition '{0}' already exists"), newName) };
                    }
                }

                // Compares the new definition with the stored one for this operation. Any
                // exception it throws is turned into the response message by the catch below.
                MetaDataPermissionsController.ValidateMetaPermissions(def.FormMeta, existingFormMeta,
                    def.FormMeta.TableRef, op, SessionContext);

                // Before the save, each link-field control is stamped with the tenant's current
                // metadata revision.
                int tenantRevision = MetaCompatibilityController.Instance.GetMetaRevision(SessionContext.ApplicationID());
                foreach (var pair in def.FormMeta.Controls)
                {
                    if (pair.Value.Category == FormControlCategory.LinkField)
                    {
                        var control = pair.Value as FormLinkFieldControlMetaData;
                        control.TenantMetaRevision = tenantRevision;
                    }
                }
                // All reads and writes below pass cn so they share the transaction started on it.
                // Paths that return before Commit leave their writes uncommitted.
                using (var cn = new Connection(SessionContext))
                {
                    Meta.Writable.Get<RuleMetaData>(def.FormMeta.TableRef, SessionContext);
                    ITransaction tran = cn.StartTransaction();

                    if (op == Op.Create)
                    {
                        // A new form flagged IsBradalinOwned requires the AdminTool perk. The
                        // thrown exception surfaces as the response message.
                        if (def.FormMeta.IsBradalinOwned
                            && !SessionContext.SessionPerks().HasFlag(Perks.AdminTool))
                        {
                            throw new InvalidOperationException("Invalid ownership specified.");
                        }
                        // The new name is applied only on create. On a successful update the name
                        // already equals newName, as the earlier check requires.
                        formMeta.Name = newName;
                        // With no permissions supplied, a new form gets View and Edit.
                        if (!def.FormMeta.Permissions.HasValue)
                            def.FormMeta.Permissions = Permissions.View | Permissions.Edit;
                        Meta.Writable.Insert(def.FormMeta, SessionContext, cn);
                    }
                    else if (existingFormMeta == null)
                    {
                        return new UpdateDefResponse { ok = false, message = string.Format(S._S("Form definition '{0}' not found"), newName) };
                    }
                    else if (existingFormMeta.LastModified == def.LastModified)
                    {
                        // Turning the IsBradalinOwned flag on needs the AdminTool perk. A form
                        // that already had the flag may keep it without the perk.
                        if (def.FormMeta.IsBradalinOwned
                            && !existingFormMeta.IsBradalinOwned
                            && !SessionContext.SessionPerks().HasFlag(Perks.AdminTool))
                        {
                            throw new InvalidOperationException("Invalid ownership specified.");
                        }

                        // LastModified is cleared and IsOutOfTheBox set to false before the
                        // update. The stored LastModified is read back after commit and returned
                        // to the caller.
                        def.FormMeta.LastModified = DateTime.MinValue;
                        def.FormMeta.IsOutOfTheBox = false;
                        Meta.Writable.Update(def.FormMeta, SessionContext, cn);
                        // Thumbnails recorded under the previous revision are removed in the same
                        // connection as the update.
                        ThumbnailManager.Instance.DeleteThumbsFromDBByRevision(existingFormMeta.Revision, cn);
                    }
                    else
                    {
                        return new UpdateDefResponse { ok = false, message = S._S("Data conflict. Please reload the form.") };
                    }

                    // The rule definition is round-tripped through JSON. Only whether the result
                    // is null is used, and it decides whether override rules are processed at all.
                    RuleMetaData formRuleMeta = JsonObject.JsonToObject<RuleMetaData>(JsonObject.ObjectToJson(def.RuleMeta));

                    RuleOverrideMetaData rulesOverride = def.FormRuleOverrides;

                    if (formRuleMeta != null)
                    {
                        List<string> fieldsForRemove = new List<string>();
                        // On create the existing form is always null here, so no fields are marked
                        // for removal. On update, every control key missing from the posted form
                        // is collected.
                        if (existingFormMeta != null)
                        {
                            //get names of controls that will be removed
                            foreach (var key in existingFormMeta.Controls)
                            {
                                if (!def.FormMeta.Controls.ContainsKey(key.Key))
                                {
                                    fieldsForRemove.Add(key.Key);
                                }
                            }
                        }

                        // Drops override entries for the collected fields. A null override set
                        // stays null, which the next branch treats like an empty one.
                        rulesOverride = RemoveOverrideRulesForRemovedFields(rulesOverride, SessionContext,
                            def.FormMeta.TableRef, newName, fieldsForRemove, cn);

                        // Save override rules. 
                        if (rulesOverride == null || rulesOverride.IsEmpty())
                        {
                            // With no remaining overrides, any stored override record for this
                            // table and form name is deleted, so stale rules do not outlive the
                            // form's fields.
                            string id = Meta.CreateId(def.FormMeta.TableRef, newName);
                            if (null != Meta.Readonly.Get<IRuleOverrideMetaData>(id, SessionContext, cn))
                            {
                                Meta.Writable.Delete<RuleOverrideMetaData>(id, SessionContext, cn);
                            }
                        }
                        else if (null == Meta.Get<IRuleOverrideMetaData>(Meta.Readonly, def.FormMeta.TableRef, def.FormMeta.Name, SessionContext, cn))
                        {
                            // object does not exist in DB, do insert
                            Meta.Writable.Insert(rulesOverride, SessionContext, cn);
                        }
                        else
                        {
                            // An override record already exists for this table and form, so it is
                            // replaced with the filtered set.
                            Meta.Writable.Update(rulesOverride, SessionContext, cn);
                        }
                    }



                    // Update table caching revision
                    {
                        // The table definition is read and written back unchanged inside the same
                        // transaction, so it is saved whenever a form is saved.
                        string tableRef = def.FormMeta.TableRef;
                        TableMetaData tableMeta = Meta.Readonly.Get<TableMetaData>(tableRef, SessionContext, cn);
                        Meta.Writable.Update(tableMeta, SessionContext, cn);
                    }

                    // The commit must come before the read-back, so that the returned LastModified
                    // reflects the saved form.
                    tran.Commit();

                    // Update the revision in the result.
                    existingFormMeta = Meta.Readonly.Get<FormMetaData>(newName, SessionContext, cn);
                    // This value is what the next save must present as def.LastModified to pass
                    // the conflict check.
                    if (existingFormMeta != null)
                        result.lastmodifieddate = existingFormMeta.LastModified;
                }
            }
            catch (Exception exc)
            {
                // Any failure inside the try, including exceptions from the metadata store, is
                // reported as ok = false with its message.
                result.ok = false;
                result.message = exc.Message;
            }

            return result;
        }




        /// <summary>
        /// Filter rules override for remove existing fields.
        /// </summary>
        private static RuleOverrideMetaData RemoveOverrideRulesForRemovedFields(IRuleOverrideMetaData rulesOverride, ISessionContext SessionContext, string tableRef, string formName, List<string> fieldsForRemove, IConnection outerConnection)
        {
            // Builds a filtered copy of the override rules without modifying the input. A null
            // input returns null.
            if (rulesOverride == null)
            {
                return null;
            }

            // Each of the six rule collections is handled the same way: a null collection stays
            // null, and otherwise a new collection keeps only the entries whose field name is not
            // in fieldsForRemove. For example, ReadOnly {Status, Owner} with fieldsForRemove
            // [Owner] becomes {Status}, and an empty removal list yields a plain copy.
            List<FieldOverrideRule> defaultValues = null;
            Dictionary<string, ExpressionMetaData> readOnly;
            Dictionary<string, bool> readOnlyDisabled;
            Dictionary<string, ExpressionMetaData> required;
            Dictionary<string, bool> requiredDisabled;
            Dictionary<string, RegExValidationRule> regExValidationRules;

            if (rulesOverride.DefaultValues != null)
            {
                defaultValues = new List<FieldOverrideRule>();
                foreach (IFieldOverrideRule rule in rulesOverride.DefaultValues)
                {
                    if (!fieldsForRemove.Contains(rule.FieldName))
                    {
                        // Entries are cast to the concrete rule types. An entry of another
                        // implementing type would throw InvalidCastException here and in the
                        // similar casts below.
                        defaultValues.Add((FieldOverrideRule)rule);
                    }
                }
            }

            readOnly = null;
            if (rulesOverride.ReadOnly != null)
            {
                readOnly = new Dictionary<string, ExpressionMetaData>();
                foreach (var pair in rulesOverride.ReadOnly)
                {
                    if (!fieldsForRemove.Contains(pair.Key))
                    {
                        readOnly.Add(pair.Key, (ExpressionMetaData)pair.Value);
                    }
                }
            }

            readOnlyDisabled = null;
            if (rulesOverride.ReadOnlyDisabled != null)
            {
                readOnlyDisabled = new Dictionary<string, bool>();
                foreach (var pair in rulesOverride.ReadOnlyDisabled)
                {
                    if (!fieldsForRemove.Contains(pair.Key))
                    {
                        readOnlyDisabled.Add(pair.Key, pair.Value);
                    }
                }
            }

            required = null;
            if (rulesOverride.Required != null)
            {
                required = new Dictionary<string, ExpressionMetaData>();
                foreach (var pair in rulesOverride.Required)
                {
                    if (!fieldsForRemove.Contains(pair.Key))
                    {
                        required.Add(pair.Key, (ExpressionMetaData)pair.Value);
                    }
                }
            }

            requiredDisabled = null;
            if (rulesOverride.RequiredDisabled != null)
            {
                requiredDisabled = new Dictionary<string, bool>();
                foreach (var pair in rulesOverride.RequiredDisabled)
                {
                    if (!fieldsForRemove.Contains(pair.Key))
                    {
                        requiredDisabled.Add(pair.Key, pair.Value);
                    }
                }
            }

            regExValidationRules = null;
            if (rulesOverride.RegExValidationRules != null)
            {
                regExValidationRules = new Dictionary<string, RegExValidationRule>();
                foreach (var pair in rulesOverride.RegExValidationRules)
                {
                    if (!fieldsForRemove.Contains(pair.Key))
                    {
                        regExValidationRules.Add(pair.Key, (RegExValidationRule)pair.Value);
                    }
                }
            }

            // TableRef, OverrideKey and Revision are copied unchanged, so the result keeps the
            // identity of the original override record.
            return new RuleOverrideMetaData
            {
                TableRef = rulesOverride.TableRef,
                DefaultValues = defaultValues,
                OverrideKey = rulesOverride.OverrideKey,
                ReadOnly = readOnly,
                ReadOnlyDisabled = readOnlyDisabled,
                RegExValidationRules = regExValidationRules,
                Required = required,
                RequiredDisabled = requiredDisabled,
                Revision = rulesOverride.Revision
            };
        }

        /// <summary>
        /// Validates form controls and form BO on existing.
        /// </summary>
        public static void ValidateFormChanges(FormMetaData formMetaData, ISessionContext context)
        {
            // Every failure throws an InvalidOperationException tagged with
            // TransactionalCode.NotFound. Grid problems throw at once, while unknown fields are
            // collected across all controls and reported together at the end.
            var formTable = Meta.Readonly.Get<ITableMetaData>(formMetaData.TableRef, context);

            //in case data table does not exist
            if (formTable == null) 
            {
                var tableNotFoundException = new InvalidOperationException(S._S("Form \"{0}\" definition is invalid: Business Object \"{1}\" is not found.", formMetaData.Name, formMetaData.TableRef));
                TransactionalResult.SetTransactionalCode(tableNotFoundException, TransactionalCode.NotFound);
                throw tableNotFoundException;
            }

            var errorFieldsList = new List<string>();

            foreach (var control in formMetaData.Controls)
            {
                // For grid controls.
                if (control.Value.Category == FormControlCategory.Grid)
                {
                    // A grid control is valid only if its list exists, the list's business object
                    // exists, and the form's business object has a relationship to it under the
                    // control's relationship tag.
                    GridControlMetaData gridControl = (GridControlMetaData)control.Value;
                    IGridMetaData gridMetaData = Meta.Readonly.Get<IGridMetaData>(gridControl.GridName, context);

                    if (gridMetaData == null)
                    {
                        var gridNotFoundException = new InvalidOperationException(S._S("Control \"{0}\" definition in form \"{2}\" of business object \"{3}\" is invalid: list \"{1}\" is not found.", control.Key,
                            gridControl.GridName, formMetaData.Name, formTable.TableRef));
                        TransactionalResult.SetTransactionalCode(gridNotFoundException, TransactionalCode.NotFound);
                        throw gridNotFoundException;
                    }

                    var formBO = Meta.Readonly.Get<ITableMetaData>(formMetaData.TableRef, context);
                    var TableBO = Meta.Readonly.Get<ITableMetaData>(gridMetaData.TableRef, context);

                    if (TableBO == null)
                    {
                        var tableNotFoundException = new InvalidOperationException(S._S("Control \"{0}\" definition in form \"{2}\" of business object \"{3}\" is invalid: business object \"{1}\" is not found.", control.Key,
                         gridMetaData.TableRef, formMetaData.Name, formTable.TableRef));
                        TransactionalResult.SetTransactionalCode(tableNotFoundException, TransactionalCode.NotFound);
                        throw tableNotFoundException;
                    }

                    if (formBO.FindRelationship(context, TableBO, gridControl.GridRelationshipTag) == null)
                    {
                        var tableRelationshipException = new InvalidOperationException(S._S("Control \"{0}\" definition in form \"{2}\" of business object \"{3}\" is invalid: relationship \"{1}\" is not found.", control.Key,
                         TableBO.MakeRelationshipKey(gridMetaData.TableRef, gridControl.GridRelationshipTag), formMetaData.Name, formTable.TableRef));
                        TransactionalResult.SetTransactionalCode(tableRelationshipException, TransactionalCode.NotFound);
                        throw tableRelationshipException;
                    }
                }

                // AllFields gathers every field the control references. Names starting with "["
                // (relationship paths) or "(other)" are skipped, and the rest must be fields of
                // the form's business object. For example, {Status, [Owner]Name, Foo} on a table
                // without Foo reports only Foo.
                HashSet<string> fields = new HashSet<string>();
                control.Value.AllFields(fields);

                errorFieldsList.AddRange(
                    fields
                        .Where(field => !field.StartsWith("["))
                        .Where(field => !field.StartsWith("(other)"))
                        .Where(field => !formTable.Fields.ContainsKey(field))
                    );
            }

            // Names are joined with commas. The list is not de-duplicated, so a field used by two
            // controls appears twice.
            if (errorFieldsList.Any())
            {
                var invalidOperationException = new InvalidOperationException(S._S("Form \"{0}\" definition is invalid: Field(s) \"{1}\" not found in business object \"{2}\".", formMetaData.Name, string.Join(",", errorFieldsList.ToArray()), formTable.TableRef));
                TransactionalResult.SetTransactionalCode(invalidOperationException, TransactionalCode.NotFound);
                throw invalidOperationException;
            }
        }

        /// <summary>
        /// Normalises a relationship name to "table#.field". "A#B.C" splits on "#" into A and
        /// "B.C", the part after the dot gives C, and the result is "A#.C". "Employee.Manager" has
        /// no "#", so both parts come from the dot split and give "Employee#.Manager". Empty
        /// segments are discarded, so ".Owner" yields no field name.
        /// </summary>
        private static string FixRelationshipName(string relationshipName)
        {
            string tableRef = string.Empty;
            string tableReferenceRelationship = string.Empty;
            string fieldName = string.Empty;
            if (relationshipName.Contains("#"))
            {
                string[] cells = relationshipName.Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries);

                if (cells.Length > 0)
                {
                    tableRef = cells[0];
                }
                if (cells.Length > 1)
                {
                    tableReferenceRelationship = cells[1];
                }
            }
            else
            {
                tableReferenceRelationship = relationshipName;
            }

            if (!string.IsNullOrEmpty(tableReferenceRelationship) && tableReferenceRelationship.Contains("."))
            {
                string[] parts = tableReferenceRelationship.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);

                if (string.IsNullOrEmpty(tableRef) && parts.Length > 0)
                {
                    tableRef = parts[0];
                }
                if (parts.Length > 1)
                {
                    fieldName = parts[1];
                }
            }

            return string.Format("{0}#.{1}", tableRef, fieldName);
        }

        /// <summary>
        /// Looks the relationship key up in the table's own relationships first. For a group member
        /// it then tries the parent table. Null is returned when neither has it or when the parent
        /// cannot be found.
        /// </summary>
        private static IRelationshipMetaData FindRelationship(ISessionContext context, ITableMetaData table, string relationshipName)
        {
            IRelationshipMetaData relationship = null;
            ITableMetaData CurTable = null;
            if (table.Relationships != null && table.Relationships.TryGetValue(relationshipName, out relationship))
            {
                return relationship;
            }
            else if (table.IsGroupMember())
            {
                CurTable = table.GetParentTable(context);
                if (CurTable != null)
                {
                    if (CurTable.Relationships != null && CurTable.Relationships.TryGetValue(relationshipName, out relationship))
                    {
                        return relationship;
                    }
                }
            }

            return null;
        }

        // --------------------------------------------------------
        // Grid Controller methods
        //

        /// <summary>
        /// Save oprations for lists
        /// </summary>
        public static UpdateDefResponse UpdateGridDef(string changes, string newName, string action, ISessionContext SessionContext, DateTime lastModified)
        {
            // Unlike the form save, this path is not wrapped in one try: deserialization, grid
            // validation and database errors propagate to the caller. Only the permission check is
            // turned into a response message.
            if (!Authorization.CanRunAdminTool(SessionContext))
            {
                return new UpdateDefResponse { ok = false, message = S._S("You don't have rights to modify definitions") };
            }

            Op op = action == AddAction ? Op.Create : Op.Update;

            // The list definition arrives as a JSON string and is deserialized straight into
            // GridMetaData.
            GridMetaData gridMeta = JsonSerializer.Instance.Deserialize<GridMetaData>(changes);


            MetadataUtils.ValidateGridDefinition(SessionContext, gridMeta);

            // The lookup uses the target name, so on an in-place update it finds the list itself
            // and on a rename it finds any list already holding the new name.
            GridMetaData existingGridMeta = Meta.Readonly.Get<GridMetaData>(newName, SessionContext);

            try
            {
                MetaDataPermissionsController.ValidateMetaPermissions(gridMeta, existingGridMeta,
                    gridMeta.TableRef, op, SessionContext);
            }
            catch (Exception exc)
            {
                return new UpdateDefResponse { ok = false, message = exc.Message };
            }

            bool deleteOldGrid = false;
            // Covers adds and renames. A taken newName is rejected. A rename to a free name,
            // allowed when the list is not IsBradalinOwned or the user has AdminTool, becomes
            // delete plus insert. For example, renaming "Open Calls" to "My Calls" deletes the
            // record by its Id and inserts it as "My Calls".
            if (gridMeta.Name != newName || action == AddAction)
            {
                //new definition will be added or old one will be used for refresh it.

                if (existingGridMeta != null)
                {
                    return new UpdateDefResponse { ok = false, message = string.Format(S._S("List definition '{0}' already exists in Business Object: {1}"), newName, existingGridMeta.TableRef) };
                }
                else if (action != AddAction)
                {
                    //old definition will be used for refresh it. just delete old one

                    if (!gridMeta.IsBradalinOwned
                        || SessionContext.SessionPerks().HasFlag(Perks.AdminTool))
                    {
                        deleteOldGrid = true;
                        action = AddAction;
                    }
                }
            }

            ITransaction tran;
            using (var cn = new Connection(SessionContext))
            {
                tran = cn.StartTransaction();

                if (deleteOldGrid)
                {
                    // The delete uses the Id from the posted JSON, which identifies the record
                    // under its old name.
                    Meta.Writable.Delete<GridMetaData>(gridMeta.Id, SessionContext, cn);
                }

                // A rename that was not converted above (IsBradalinOwned without the perk) also
                // enters this branch and is rejected by the ownership check.
                if (action == AddAction || gridMeta.Name != newName)
                {
                    //this is an add action or the grid has been renamed

                    if (gridMeta.IsBradalinOwned
                        && !SessionContext.SessionPerks().HasFlag(Perks.AdminTool))
                    {
                        return new UpdateDefResponse { ok = false, message = S._S("You cannot edit List Name. Invalid ownership specified.") };
                    }

                    gridMeta.Name = newName;
                    if (!gridMeta.Permissions.HasValue)
                        gridMeta.Permissions = Permissions.View | Permissions.Edit;

                    Meta.Writable.Insert(gridMeta, SessionContext, cn);
                }
                else
                {
                    // Re-reads the stored list inside the connection for the ownership and
                    // conflict checks. Here gridMeta.Name equals newName.
                    existingGridMeta = Meta.Readonly.Get<GridMetaData>(gridMeta.Name, SessionContext, cn);

                    if (gridMeta.IsBradalinOwned
                        && !existingGridMeta.IsBradalinOwned
                        && !SessionContext.SessionPerks().HasFlag(Perks.AdminTool))
                    {
                        return new UpdateDefResponse { ok = false, message = S._S("Invalid ownership specified.") };
                    }

                    // Optimistic concurrency: the caller must pass the LastModified it loaded. Any
                    // difference reports a conflict and skips the update.
                    if (existingGridMeta.LastModified == lastModified)
                    {
                        gridMeta.LastModified = DateTime.MinValue;
                        gridMeta.IsOutOfTheBox = false;

                        Meta.Writable.Update(gridMeta, SessionContext, cn);
                        ThumbnailManager.Instance.DeleteThumbsFromDBByRevision(existingGridMeta.Revision, cn);
                    }
                    else
                    {
                        return new UpdateDefResponse { ok = false, message = S._S("Data conflict please reload the page") };
                    }
                }

                // The existing list is non-null only on an in-place update, since adds and renames
                // require the name to be free. Deleting saved user options is best effort: a
                // failure is logged as a warning and the save continues.
                if (existingGridMeta != null)
                {
                    try
                    {
                        DeleteUserOptionsByName(cn, existingGridMeta.TableRef, SessionContext);
                    }
                    catch (Exception e)
                    {
                        new LogAccess().LogWarn(SubSystemID.NONE_PROVIDED_DEFAULT_USED, new LoggingContext(), e);
                    }
                }
                // As in the form save, the table definition is re-saved unchanged within the
                // transaction before commit.
                string tableRef = gridMeta.TableRef;
                TableMetaData tableMeta = Meta.Readonly.Get<TableMetaData>(tableRef, SessionContext, cn);
                Meta.Writable.Update(tableMeta, SessionContext, cn);
                tran.Commit();

                // Read back after commit so that the returned LastModified is the stored one,
                // ready for the next conflict check.
                existingGridMeta = Meta.Readonly.Get<GridMetaData>(newName, SessionContext, cn);
            }

            return new UpdateDefResponse { ok = true, lastmodifieddate = existingGridMeta.LastModified };
        }

        public static FieldsTreeData GetFieldsTreeData(string tableRef, string strFilterName, ISessionContext sessionContext)
        {
            // Shorthand that returns the full, unfiltered tree.
            return GetFieldsTreeData(tableRef, strFilterName, false, sessionContext);
        }

        public static FieldsTreeData GetFieldsTreeData(string tableRef, string strFilterName, bool considerCommonlyUsed, ISessionContext SessionContext)
        {
            // Builds the field tree for tableRef. If FillFieldTree leaves TableRef empty, the name
            // is tried as a validation list, whose fields become a flat list with no nested
            // tables.
            var result = new FieldsTreeData { TableDef = new TableOrRef() };


            // Fill in the field tree data.
            DataLayer.FillFieldTreeData.FillFieldTree(tableRef, result.TableDef, true, new string[0], SessionContext);

            if (string.IsNullOrEmpty(result.TableDef.TableRef))
            {
                ISCValidationDataProvider validationListProvider = SCValidationListController.GetValidationListProviderByFullName(tableRef);

                if (validationListProvider != null)
                {
                    result.TableDef.TableRef = result.TableDef.DesignerName = tableRef;
                    result.TableDef.Fields = new List<FieldDef>();

                    foreach (var field in validationListProvider.GetFields(string.Empty, SessionContext))
                    {
                        // When only commonly used fields are requested, the flat list from a
                        // validation list is filtered as it is built.
                        if (!considerCommonlyUsed || field.IsCommonlyUsed)
                        {
                            FieldDef fieldDef = new FieldDef();
                            fieldDef.MetaData = field;
                            result.TableDef.Fields.Add(fieldDef);
                        }
                    }
                }
            }

            // If the tableRef is servicereq#, fill the service request template field tree.
            if (string.Compare(tableRef, "servicereq#", true) == 0)
            {
                result.ServReqTemplates = new List<ServReqTemplateParams>();
                DataLayer.FillFieldTreeData.FillServiceReqTemplatesTree(result.ServReqTemplates, strFilterName, new[] { "Published", "Published (Automatic)", "Design" }, SessionContext);
            }

            // Top-level fields are cut to the commonly used ones only if at least one exists; with
            // 10 fields and none flagged, all 10 stay. Nested relationship nodes are always
            // filtered, and nodes left with no fields are removed.
            if (considerCommonlyUsed)
            {
                var commonlyUsedFields = result.TableDef.Fields.Where(x => x.MetaData.IsCommonlyUsed).ToList();

                if (commonlyUsedFields.Count > 0)
                {
                    result.TableDef.Fields = commonlyUsedFields;
                }

                foreach (var item in result.TableDef.TableOrRefs)
                {
                    item.Fields = item.Fields.Where(x => x.MetaData.IsCommonlyUsed).ToList();
                }

                result.TableDef.TableOrRefs = result.TableDef.TableOrRefs.Where(x => x.Fields.Count > 0).ToList();
            }

            return result;
        }

        /// <summary>
        /// Extends the basic tree with OtherBOs. It calls the overload without the commonly used
        /// filter, then adds business objects referenced by the service request templates and the
        /// one chosen through getBOForRelationship.
        /// </summary>
        public static FieldsTreeData GetFieldsTreeData(string tableRef, string srtFilterName, ISessionContext SessionContext, string multiParam)
        {
            var result = GetFieldsTreeData(tableRef, srtFilterName, SessionContext);

            if (result.OtherBOs == null)
                result.OtherBOs = new List<TableOrRef>();

            // Get validation lists from the service request template(s)
            if (result.ServReqTemplates != null && result.ServReqTemplates.Count > 0)
            {
                // Each template reference is filled as a business object. If that leaves TableRef
                // empty, the reference is treated as a validation list and each business object in
                // its comma-separated list is added when it resolves.
                foreach (string sBORef in DataLayer.FillFieldTreeData.FillServiceReqTemplateBOsTree(result.ServReqTemplates, multiParam, SessionContext))
                {
                    TableOrRef tableRefResult = new TableOrRef();
                    FillFieldTreeData.FillFieldTree(sBORef, tableRefResult, SessionContext);
                    if (string.IsNullOrEmpty(tableRefResult.TableRef))
                    {
                        ISCValidationDataProvider validationListProvider = SCValidationListController.GetValidationListProviderByFullName(sBORef);

                        if (validationListProvider != null)
                        {
                            var tables = validationListProvider.GetValidationBOString().Split(',');
                            foreach (var table in tables)
                            {
                                tableRefResult = new TableOrRef();
                                FillFieldTreeData.FillFieldTree(table, tableRefResult, SessionContext);
                                if (!string.IsNullOrEmpty(tableRefResult.TableRef))
                                {
                                    result.OtherBOs.Add(tableRefResult);
                                }
                            }
                        }
                    }
                    else
                    {
                        result.OtherBOs.Add(tableRefResult);
                    }
                }
            }

            // A related business object different from tableRef (compared case-sensitively) is
            // filled and added as one more entry.
            string otherBOsString = SaaS.WebUI.BPE.WorkflowController.getBOForRelationship(tableRef, multiParam, SessionContext);

            if (!otherBOsString.Equals(tableRef))
            {
                TableOrRef tableRefResult = new TableOrRef();
                FillFieldTreeData.FillFieldTree(otherBOsString, tableRefResult, SessionContext);
                result.OtherBOs.Add(tableRefResult);
            }
            return result;
        }

        public static GridDesignerData GetFieldsForGrid(string gridName, string tableRef, ISessionContext SessionContext)
        {
            // With no list name but a table given, a new editable "(Base)" list using the default
            // page size is prepared. Otherwise the stored list is loaded, and an unknown name
            // leaves the result without GridMeta or TableDef.
            var result = new GridDesignerData();

            GridMetaData grid;
            // See if we have a table name passed in and the grid name is null.
            if (string.IsNullOrEmpty(gridName) && !string.IsNullOrEmpty(tableRef))
            {
                grid = new GridMetaData
                {
                    TableRef = tableRef,
                    Editable = true,
                    Perspective = "(Base)",
                    DefaultPageSize = DataLayer.MetadataUtils.GetDefaultGridPageSize(SessionContext)
                };
            }
            else
            {
                grid = Meta.Readonly.Get<GridMetaData>(gridName, SessionContext);
            }

            if (grid != null)
            {
                result.GridMeta = grid;
                result.TableDef = new TableOrRef();

                result.LastModified = grid.LastModified;

                // Get the unique list of column prefixes.
                var columnPrefixes = grid.Columns
                                         .Where(c => c.FieldRef.StartsWith("["))
                                         .Select(c => c.FieldRef.Substring(0, c.FieldRef.LastIndexOf("]") + 1))
                                         .Distinct();

                // Fill in the field tree data.
                FillFieldTreeData.FillFieldTree(grid.TableRef, result.TableDef, leafNodesOnly: true, relationshipOnlyOnPrefix: true, intermediateRelationshipPrefix: columnPrefixes, SessionContext: SessionContext);

                // Hidden expressions are wrapped in the designer's expression type. Each column's
                // relationship path is walked so that deeper levels exist in the tree.
                foreach (var column in result.GridMeta.Columns)
                {
                    // Find referenced two hop relationships for the columns and make sure they are also loaded in the table def. 
                    FillReferencedRelationships(column.FieldRef, result.TableDef, SessionContext);
                    if (column.HiddenExpression != null)
                    {
                        column.HiddenExpression = new DataLayer.Designers.DesignerExpressionMetaData(column.HiddenExpression, SessionContext);
                    }
                }
            }

            // TableDef is null when no list was found, so the binary filter runs only on a filled
            // tree.
            if (result.TableDef != null)
                RemoveBinaryFieldReferences(result.TableDef);

            return result;
        }

        /// <summary>
        /// Since binary fields are not yet supported, remove them from the field list.
        /// </summary>
        /// <param name="table"></param>
        private static void RemoveBinaryFieldReferences(TableOrRef table)
        {
            // Iterating from the end lets RemoveAt run without skipping the element that shifts
            // into the removed slot. Nested tables are cleaned recursively.
            for (int i = table.Fields.Count - 1; i >= 0; i--)
            {
                if (table.Fields[i].DataType == "Binary")
                {
                    table.Fields.RemoveAt(i);
                }
            }


            foreach (var t in table.TableOrRefs)
            {
                RemoveBinaryFieldReferences(t);
            }
        }

        /// <summary>
        /// Fill Referenced Relationships in Tables
        /// </summary>
        /// <param name="fieldRef">Field string</param>
        /// <param name="tableDef">Table to fill in</param>
        /// <param name="sessionContext">Session Context</param>
        private static void FillReferencedRelationships(string fieldRef, TableOrRef tableDef, ISessionContext sessionContext)
        {
            // Walks a column path one bracket at a time. For "[Node][UnitPrice].Name" it takes
            // "Node", keeps "[UnitPrice].Name", and recurses into the child whose ReferenceKey is
            // "Node". It stops at a path without a leading "[" or when no child matches.
            if (fieldRef.StartsWith("["))
            {
                // A node's relationships are loaded only if it has none yet, so each level is
                // filled at most once here.
                if (tableDef.TableOrRefs.Count == 0)
                {
                    FillFieldTreeData.FillFieldTree(tableDef.TableRef, tableDef, leafNodesOnly: true, SessionContext: sessionContext);
                }

                int rightBracketIndex = fieldRef.IndexOf("]");
                if (rightBracketIndex != -1)
                {
                    // Note: [Node][UnitPrice].Name  =>  Node
                    var tokens = fieldRef.Substring(1, rightBracketIndex - 1);
                    fieldRef = fieldRef.Substring(rightBracketIndex + 1);
                    foreach (var t in tableDef.TableOrRefs)
                    {
                        if (t.ReferenceKey == tokens)
                        {
                            FillReferencedRelationships(fieldRef, t, sessionContext);
                            return;
                        }
                    }
                }
            }
        }

        public static GridMetaData GetGridMetaData(string gridName, ISessionContext SessionContext)
        {
            // An unknown list throws ApplicationException instead of returning null.
            var gmd = Meta.Readonly.Get<GridMetaData>(gridName, SessionContext);
            if (gmd == null)
                throw new ApplicationException(S._S("List {0} not found", gridName));

            gmd.Columns.ForEach(col =>
            {
                // Empty headers fall back to the field reference, with the part after the first
                // "]" taken when a "]" appears after the first character. "[Owner]Name" becomes
                // "Name", and "Status" stays "Status".
                if (String.IsNullOrEmpty(col.Header))
                {
                    col.Header = col.FieldRef;
                    if (col.Header.IndexOf("]") > 0)
                        col.Header = col.Header.Split(']')[1];
                }
            });

            return gmd;
        }

        public static GetControlPropertiesResult GetControlProperties(string formName, string sourceType, string sourceKey, string tableRef,
            string fieldRef, List<string> propertyNames, ISessionContext sessionContext)
        {
            // Unrecognised property names are ignored. A name listed twice makes Dictionary.Add
            // throw an ArgumentException.
            var result = new GetControlPropertiesResult { formName = formName, sourceType = sourceType, sourceKey = sourceKey, values = new Dictionary<string, object>() };
            foreach (string propertyName in propertyNames)
            {
                switch (propertyName)
                {
                    case "LinkFieldRef":
                        result.values.Add(propertyName, GetLinkFieldRefControlProperty(tableRef, fieldRef, sessionContext));
                        break;

                    case "LinkRelationship":
                        result.values.Add(propertyName, GetLinkRelationshipControlProperty(tableRef, fieldRef, sessionContext));
                        break;

                    case "LinkFieldGrid":
                        result.values.Add(propertyName, GetLinkFieldGridControlProperty(tableRef, fieldRef, sessionContext));
                        break;
                }
            }
            return result;
        }

        private static List<NameDisplayPair> GetLinkRelationshipControlProperty(string tableRef, string fieldRef, ISessionContext sessionContext)
        {
            // Returns null unless the field exists and links to a table. Otherwise it lists the
            // table's relationships whose foreign key is the field's id field pointing at the
            // linked table, as display name and tag pairs.
            List<NameDisplayPair> relationships = null;
            var tableMd = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            IFieldMetaData fieldMd;
            if (tableMd.Fields.TryGetValue(fieldRef, out fieldMd))
            {
                if (fieldMd.Link != null && fieldMd.Link.LinkTableRef != null)
                {
                    relationships = new List<NameDisplayPair>();
                    foreach (var relationship in tableMd.FindRelationshipsByForeignKey(sessionContext, fieldMd.Link.LinkTableRef, fieldMd.IdFieldName()))
                    {
                        relationships.Add(new NameDisplayPair { DisplayName = relationship.DisplayName, Name = relationship.Tag });
                    }
                }
            }
            return relationships;
        }

        private static List<NameDisplayPair> GetLinkFieldRefControlProperty(string tableRef, string fieldRef, ISessionContext sessionContext)
        {
            // Returns null unless the field links to a table. Otherwise it lists the linked
            // business object's fields that are not system fields (contract fields excepted) and
            // not hidden from the UI.
            List<NameDisplayPair> fields = null;
            var tableMd = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            IFieldMetaData fieldMd;

            if (tableMd.Fields.TryGetValue(fieldRef, out fieldMd))
            {
                if (fieldMd.Link != null && fieldMd.Link.LinkTableRef != null)
                {
                    var linkBo = Meta.Readonly.Get<ITableMetaData>(fieldMd.Link.LinkTableRef, sessionContext);
                    fields = new List<NameDisplayPair>();
                    foreach (var field in linkBo.Fields.Values)
                    {
                        if (!field.System || field.IsContractField)
                        {
                            if (!field.HideFromUI)
                            {
                                fields.Add(new NameDisplayPair { DisplayName = field.DisplayName, Name = field.FieldName });
                            }
                        }
                    }
                    // String.Compare is culture-sensitive, so the display-name order follows the
                    // current culture.
                    fields.Sort((a, b) => String.Compare(a.DisplayName, b.DisplayName));
                }
            }

            return fields;
        }
    }
}
