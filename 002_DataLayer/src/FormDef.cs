/*
 * Builds the per-session definition of a form. It loads the form, rule and table metadata, records
 * the user's object and field rights, and fills an ObjectQuery with every field that the form's
 * controls, rules, cell styles, validations and relationships need. The main constructor does all
 * of this inside one Connection. It calls SetRuleMeta first, so RuleMeta is ready before the
 * control loop collects rule dependencies, and it calls FillValidationTableDef for each editable
 * field. Controls whose fields the user cannot view are removed from the cells of a rebuilt
 * FormMeta. The result holds its data in public fields and is serialized through JsonReadWrite, as
 * the TypeResolver attribute shows; ClearMeta drops the heavy metadata afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Expressions;
using DataLayer.Security;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using JsonReadWrite;

namespace DataLayer
{
    public partial class FormDef
    {
        /// <summary>
        /// A referenced RuleMetaData object will be serialized by ClientConfigController.SetupClientConfigVars.
        /// The type of this parameter is determined by the reference so it's type is set explicitly here.
        /// Without explicitly setting the type, TypedObjectJsonSink.On_ResolveType will use the declared type and fail to deserialize.
        /// Has to be a public method to be called from a JsonReadWrite assembly. It is just duplicated if inherited.
        /// </summary>
        public static void ResolveRuleMetaType(object eventSource, JsonReadWrite.TypedObjectJsonSink.ResolveTypeArgs args)
        {
            // Only the read-only rule interface type is replaced; any other member type is left
            // unchanged, so the sink's default resolution applies to it.
            if (args.ActualMemberType == typeof(MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData))
            {
                args.ActualMemberType = typeof(MetaDataDefinition.Revisions.R1.RuleMetaData);
            }
        }

        /// <summary>
        /// Built in the constructor before the view-rights check, so it is set even for a form the
        /// user cannot view; its expressions are prepared unless the form is built for the
        /// designer.
        /// </summary>
        public BriefTableMetaData TableMeta;
        public FormMetaData FormMeta;

        /// <summary>
        /// Holds the rules left after SetRuleMeta filters out disabled rules; the resolver lets the
        /// JSON reader map an IRuleMetaData-typed value onto RuleMetaData.
        /// </summary>
        [JsonReadWrite.TypeResolver(Type = typeof(FormDef), Method = nameof(ResolveRuleMetaType))]
        public RuleMetaData RuleMeta;
        /// <summary>
        /// Names of the table's read-only rules. They are taken before disabled rules are filtered
        /// out, so disabled rules are listed here too.
        /// </summary>
        public List<string> BusObjectReadOnlyRules = new List<string>();
        /// <summary>
        /// Names of the table's required rules, taken from the unfiltered metadata just like the
        /// read-only list.
        /// </summary>
        public List<string> BusObjectRequiredRules = new List<string>();
        // key is link field, value is validation table def.
        public Dictionary<string, FieldValidationTable> LinkValidationFields = new Dictionary<string, FieldValidationTable>();
        // key is field name, value is validation table rights
        public Dictionary<string, SecurityRight> FieldValidationTableRights = new Dictionary<string, SecurityRight>();
        /// <summary>
        /// Holds only true entries, for editable fields of viewable controls on which the user
        /// lacks the Change right; a missing key means the field is editable.
        /// </summary>
        public Dictionary<string, bool> FieldsNotEditable = new Dictionary<string, bool>();
        /// <summary>
        /// Keyed by control name; the value is the field metadata at the end of a related field
        /// reference such as [.[car_oid]manager].
        /// </summary>
        public Dictionary<string, FieldMetaData> ReferencedFields = new Dictionary<string, FieldMetaData>();
        /// <summary>
        /// Maps a link's id field name to the link field that uses it, built from every table field
        /// with a non-empty LinkIdFieldRef; when two links share an id field, the later one wins.
        /// </summary>
        public Dictionary<string, string> LinkIdMap;
        /// <summary>
        /// Parsed cell style expressions keyed by expression text; keys are compared
        /// case-insensitively, so texts that differ only in case share one parse.
        /// </summary>
        public Dictionary<string, ExpressionMetaData> FormCellExpressions = new Dictionary<string, ExpressionMetaData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Object rights on the form's table for the current session; when FormAllowView is false,
        /// the constructor stops before any query fields are added.
        /// </summary>
        public bool FormAllowView;
        public bool FormAllowInsert;
        public bool FormAllowUpdate;
        public bool FormAllowEditInFinalState;
        public DateTime LastModified;
        public List<string> LocalizedFields;

        /// <summary>
        /// Leaves the metadata fields null and the collection fields at their initial values.
        /// </summary>
        public FormDef() { }

        /// <summary>
        /// Nulls the form, table and rule metadata and the rights and editability maps; the cell
        /// expression map is cleared rather than nulled, and the remaining lists and maps are kept.
        /// </summary>
        public void ClearMeta()
        {
            FormMeta = null;
            TableMeta = null;
            RuleMeta = null;
            FieldsNotEditable = null;
            FieldValidationTableRights = null;
            FormCellExpressions.Clear();
        }

        /// <summary>
        /// Passes null for the form name, which makes SetRuleMeta use the table-level rules with
        /// disabled ones removed; toolbar fields are null and forDesigner is false.
        /// </summary>
        public FormDef(ISessionContext context, IFormMetaData d, ObjectQuery q)
            : this(context, null, d, null, q)
        {
        }

        public FormDef(ISessionContext context, string formName, IFormMetaData d, ObjectQuery q)
            : this(context, formName, d, null, q)
        {
        }

        public FormDef(ISessionContext context, string formName, IFormMetaData d, IEnumerable<string> toolbarExprFields, ObjectQuery q)
            : this(context, formName, d, toolbarExprFields, q, false)
        {
        }

        /// <summary>
        /// For the designer, metadata is used as stored, with no expression preparation. Otherwise,
        /// expressions in the form, rule and table metadata are prepared with one
        /// ExpressionPreparer on the connection. q may be null or have no table; it is then created
        /// and given the form's table.
        /// </summary>
        public FormDef(ISessionContext context, string formName, IFormMetaData d, IEnumerable<string> toolbarExprFields, ObjectQuery q, bool forDesigner)
        {
                using (var connection = new Connection(context))
                {
                    var expressionPreparer = new DataLayer.Expressions.ExpressionPreparer(connection);

                    this.LastModified = d.LastModified;
                    // The designer path casts d directly, so d must then already be a
                    // FormMetaData.
                    FormMeta = forDesigner ? (FormMetaData)d : FormMetaDataExtensions.PrepareExpressions(d, context, expressionPreparer);

                    // Rules are set here because CollectFieldRulesFields and PossibleTargetFields
                    // read RuleMeta later in the constructor.
                    SetRuleMeta(context, d.TableRef, formName, forDesigner, expressionPreparer);
                    // Get the fields that we need for this form.

                    var tableMeta = (TableMetaData)Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(FormMeta.TableRef, context);
                    // For a group member table, the encryption settings of the group's base table
                    // are merged into the member's dictionary. A key the member already has keeps
                    // the member's setting, and the dictionary is created when it is null or
                    // empty.
                    if (TableExtension.IsGroupMember(tableMeta))
                    {
                        string groupingTableRef = TableExtension.GroupBaseTableRef(tableMeta);
                        var groupingTable = (TableMetaData)Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(groupingTableRef, context);
                        if (groupingTable.FieldsEncryption != null && groupingTable.FieldsEncryption.Any())
                        {
                            if (tableMeta.FieldsEncryption == null || !tableMeta.FieldsEncryption.Any())
                            {
                                tableMeta.FieldsEncryption = new Dictionary<string, FieldEncryptionMetaData>();
                            }

                            foreach (var groupingField in groupingTable.FieldsEncryption)
                            {
                                if (!tableMeta.FieldsEncryption.ContainsKey(groupingField.Key))
                                {
                                    tableMeta.FieldsEncryption.Add(groupingField.Key, groupingField.Value);
                                }
                            }
                        }
                    }
                    LinkIdMap = new Dictionary<string, string>();
                    foreach (var linkField in tableMeta.Fields
                        .Where(fp => fp.Value.Link != null && !string.IsNullOrEmpty(fp.Value.Link.LinkIdFieldRef)))
                    {
                        LinkIdMap[linkField.Value.Link.LinkIdFieldRef] = linkField.Key;
                    }

                    // The four rights are read before the early return below, so they are set even
                    // when the user cannot view the form.
                    FormAllowView = Authorization.HasObjectRight(context, FormMeta.TableRef, SecurityRight.View);
                    FormAllowUpdate = Authorization.HasObjectRight(context, FormMeta.TableRef, SecurityRight.Change);
                    FormAllowInsert = Authorization.HasObjectRight(context, FormMeta.TableRef, SecurityRight.Create);
                    FormAllowEditInFinalState = Authorization.HasObjectRight(context, FormMeta.TableRef, SecurityRight.EditInFinalState);

                    TableMeta = new BriefTableMetaData(context, tableMeta);
                    if (!forDesigner)
                    {
                        TableMeta.PrepareExpressions(context, expressionPreparer);
                    }

                    // if the user doesn't have view access to the form's table, then the query object isn't even going to try reading it.
                    // in that case return null
                    if (!FormAllowView)
                        return;

                    if (q == null)
                        q = new ObjectQuery(context, false);
                    // An empty query gets the form's table as its first table; every later
                    // AddField targets q.FirstTable.
                    if (q.FirstTable == null)
                        q.AddTable(FormMeta.TableRef);

                    var fieldSet = new HashSet<string>();
                    // Toolbar expression fields seed the referenced set, so they are fetched along
                    // with the rest.
                    HashSet<string> referencedFields = toolbarExprFields != null ? new HashSet<string>(toolbarExprFields) : new HashSet<string>();
                    HashSet<string> unviewableControls = new HashSet<string>();
                    foreach (var control in FormMeta.Controls.Values)
                    {
                        // Editable and display fields together decide whether the control is
                        // viewable. Names that are neither table fields, '[' related references
                        // nor '->' references are dropped first.
                        HashSet<string> displayFields = new HashSet<string>();
                        control.EditableFields(displayFields);
                        control.DisplayFields(displayFields);
                        RemoveNonExistentFields(displayFields, tableMeta);

                        bool fieldIsViewable = true;
                        // RemoveNonExistentFields already removed everything that cannot be a query field.
                        // However we want to make sure that the user has view access to all of the fields
                        // referred to in this form.
                        try
                        {
                            // All stops at the first field without view access, so the later
                            // fields of that control are not added. When the exception is handled
                            // by the override, fieldIsViewable keeps its initial true and the
                            // control stays.
                            fieldIsViewable = displayFields.All(df => q.AddFieldIfHasViewAccess(q.FirstTable.TableKey, df, null) != null);
                        }
                        catch (ObjectQueryRelatedFieldException ex)
                        {
                            if (!HandleControlFieldException(ex, context))
                                throw;
                        }
                        if (!fieldIsViewable)
                        {
                            // An unviewable control adds no referenced, editable or rule fields,
                            // and it is later removed from the cells of the form.
                            unviewableControls.Add(control.Name);
                            continue;
                        }


                        // Referenced fields are collected only from controls that passed the view
                        // check.
                        control.ReferencedFields(referencedFields);
                        HashSet<string> editableFields = new HashSet<string>();
                        control.EditableFields(editableFields);
                        RemoveNonExistentFields(editableFields, tableMeta);
                        // Each editable field pulls in the fields its rules read, is marked not
                        // editable when Change is denied, and gets validation table data.
                        foreach (var editableField in editableFields)
                        {
                            RuleDef.CollectFieldRulesFields(editableField, RuleMeta, referencedFields);
                            if (!Authorization.HasFieldRight(context, q.FirstTable.Table.TableRef, editableField, SecurityRight.Change))
                            {
                                FieldsNotEditable[editableField] = true;
                            }

                            // Related references starting with '[' and names not on the table are
                            // skipped, since FillValidationTableDef indexes tableMeta.Fields
                            // directly.
                            if (editableField[0] != '[' && tableMeta.Fields.ContainsKey(editableField))
                            {
                                FillValidationTableDef(tableMeta, q.FirstTable.Table.DesignerName, editableField, control.Category, context);
                            }
                        }

                        fieldSet.UnionWith(editableFields);

                        // Each flex list template gets BOAlias set to the display name of the
                        // business object named by its key; a key that resolves to no object
                        // leaves BOAlias unchanged.
                        if (control.Category == FormControlCategory.V4FlexList)
                        {
                            var maybeFlexList = control as FormFlexListControlControlMetaData;

                            if (maybeFlexList?.FlexListSettings?.TemplatesConfigurations != null)
                            {
                                foreach (var templateConfiguration in maybeFlexList.FlexListSettings.TemplatesConfigurations)
                                {
                                    var businessObject = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(templateConfiguration.Key, context);
                                    if (businessObject != null)
                                    {
                                        templateConfiguration.Value.BOAlias = businessObject.DisplayName;
                                    }
                                }
                            }
                        }
                    }

                    foreach (var cell in FormMeta.Cells)
                    {
                        // Each distinct expression text is parsed once. A failed parse is not
                        // stored, so the same text on another cell is parsed again and skipped
                        // again.
                        if (!String.IsNullOrEmpty(cell.CellStyleExpression) && !FormCellExpressions.ContainsKey(cell.CellStyleExpression))
                        {
                            var status = new ExpressionStatus.Status(context, tableMeta.TableRef)
                            {
                                functionEvalContext = ExpressionFunction.EvalContext.Client,
                                doDetailedValidation = false
                            };

                            // Parsed for client-side evaluation without detailed validation; only
                            // a parse whose status is Ok is kept, and its fields are fetched.
                            var expr = ExpressionParser2.ParseExpression(cell.CellStyleExpression, status);
                            if (status.Ok())
                            {
                                FormCellExpressions.Add(cell.CellStyleExpression, expr);
                                RuleDef.CollectExpressionFields(expr, referencedFields);
                            }
                        }
                    }

                    // Also fetch the required ValidatedField fields for this table, as well as their Condition fields.
                    foreach (var validatedFieldMeta in tableMeta.ValidatedFields.Values)
                    {
                        // The converted condition is written back onto the validated field
                        // metadata, and the fields it reads are added to the referenced set.
                        var fieldValidationTable = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validatedFieldMeta, context);
                        validatedFieldMeta.Condition = (ExpressionMetaData)fieldValidationTable.Condition;
                        RuleDef.CollectExpressionFields(fieldValidationTable.Condition, referencedFields);
                    }

                    // Finally, fetch all possibly referenced rule fields that are in this
                    // table instance.  Rules may reference other rules and so these must
                    // be fetched also.

                    referencedFields.UnionWith(RuleDef.PossibleTargetFields(Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(q.FirstTable.Table.TableRef, context), RuleMeta,
                            fieldSet, s => s[0] != '[' ? s : null, null));

                    // Before this loop, rule target fields reachable from the editable fields are
                    // merged in; the mapper passed there returns null for names starting with '['
                    // and the name itself otherwise. Every referenced field is then added to the
                    // first table.
                    foreach (var field in referencedFields)
                    {
                        q.AddField(q.FirstTable.TableKey, field);
                    }
                    // The display and type selector fields are fetched whenever the table defines
                    // them, whatever the form's controls show.
                    if (!string.IsNullOrEmpty(tableMeta.DisplayFieldRef))
                        q.AddField(q.FirstTable.TableKey, tableMeta.DisplayFieldRef);
                    if (!string.IsNullOrEmpty(tableMeta.TypeSelectorFieldRef))
                        q.AddField(q.FirstTable.TableKey, tableMeta.TypeSelectorFieldRef);

                    // A ReadOnly column is fetched only when the table defines one.
                    if (tableMeta.Fields.ContainsKey("ReadOnly"))
                    {
                        q.AddField(q.FirstTable.TableKey, "ReadOnly");
                    }

                    // For relationships that have update fields, each side of every update pair is
                    // added when it refers to this record.
                    foreach (var ui in q.FirstTable.Table.Relationships.Values.Where(ri => ri.UpdateFields != null).SelectMany(r => r.UpdateFields))
                    {
                        FieldRefOrigin.IfInThisRecord(ui.RightField, f => q.AddField(q.FirstTable.TableKey, f));
                        FieldRefOrigin.IfInThisRecord(ui.LeftField, f => q.AddField(q.FirstTable.TableKey, f));
                    }

                    // We need to fetch all fields to which calculation rules write in order to evaluate them later after a CONTINUE
                    foreach (var field in TableMeta.CalculatedRules.Values.SelectMany(fieldRule => fieldRule.CalculatedExpression.FieldRefs).Where(f => !referencedFields.Contains(f)).Distinct()
                    )
                    {
                        // Distinct and the check against referencedFields keep fields already
                        // added above from being added again.
                        q.AddField(q.FirstTable.TableKey, field);
                    }

                    // Now we have to go through every table we're going to query, and if it has
                    // a foreign key or link, include those fields too
                    foreach (ObjectTable table in q.Tables)
                    {
                        // q.Tables is read after all the fields above are added, and each relation
                        // adds the key and condition fields its join needs.
                        foreach (var ri in table.Relations)
                        {
                            // Three relation kinds are handled: relationship, Rel2 and link field.
                            // A relationship or Rel2 definition that cannot be found throws.
                            if (ri.IsRelationship())
                            {
                                var relationship = table.Table.FindRelationship(context, q.FindObjectTable(ri.TableKey).Table, ri.RelationshipTag);
                                if (relationship == null)
                                    throw new Exception(S._S("FormDef.FormDef: relationship {0} is not found in business object {1}.", ri.TableRef + "." + ri.RelationshipTag, table.Table.TableRef));
                                if (relationship.ForeignKey != null)
                                {
                                    var tableKey = table.TableKey;
                                    var relTableKey = ri.TableKey;
                                    // Many to one FK like Incident -> Incident_Update
                                    // FK field lives on the other side
                                    FieldRefOrigin.IfInThisRecord(relationship.ForeignKey.FKField, f => q.AddFieldIfHasViewAccess(tableKey, f, relTableKey));
                                    // Category for shared foreign keys
                                    if (!string.IsNullOrEmpty(relationship.ForeignKey.FKCategoryField))
                                    {
                                        FieldRefOrigin.IfInThisRecord(relationship.ForeignKey.FKCategoryField, f => q.AddFieldIfHasViewAccess(tableKey, f, relTableKey));

                                        // Also add the type column, if there is one.
                                        if (relationship.ForeignKey.FKField.EndsWith("_RecId", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // Guess the table field that contains the "type" that matches
                                            // the type set in the foreign key relationship.
                                            var possibleTypeField = relationship.ForeignKey.FKField.Substring(0, relationship.ForeignKey.FKField.Length - 6);
                                            if (table.Table.Fields.ContainsKey(possibleTypeField) && !table.Fields.ContainsKey(possibleTypeField))
                                                FieldRefOrigin.IfInThisRecord(possibleTypeField, f => q.AddFieldIfHasViewAccess(tableKey, f, relTableKey));
                                        }
                                    }
                                }
                                // Condition fields of the relationship that lie in this record are
                                // added, subject to view access.
                                foreach (var relationshipField in FieldRefOrigin.InThisRecord(relationship.Condition))
                                    q.AddFieldIfHasViewAccess(table.TableKey, relationshipField);
                            }
                            else if (ri.IsRel2())
                            {
                                IRel2MetaData r;
                                if (!table.Table.Rel2.TryGetValue(ri.Rel2Name, out r))
                                    throw new Exception(S._S("FormDef.FormDef: relationship {0} is not found in business object {1}", ri.Rel2Name, table.Table.TableRef));
                                if (r.JoinCondition != null)
                                {
                                    if (!string.IsNullOrEmpty(r.JoinCondition.ForeignKeyField))
                                    {
                                        // MasterHere picks the side that holds the foreign key and
                                        // category fields: the related table key when true, the
                                        // current table key when false. Condition fields always go
                                        // on the current table.
                                        q.AddFieldIfHasViewAccess(r.MasterHere ? ri.TableKey : table.TableKey, r.JoinCondition.ForeignKeyField);
                                    }

                                    if (!string.IsNullOrEmpty(r.JoinCondition.R148CategoryField))
                                    {
                                        q.AddFieldIfHasViewAccess(r.MasterHere ? ri.TableKey : table.TableKey, r.JoinCondition.R148CategoryField);
                                    }
                                    
                                    foreach (var relationshipField in FieldRefOrigin.InThisRecord(r.JoinCondition.Condition))
                                        q.AddFieldIfHasViewAccess(table.TableKey, relationshipField);
                                }
                            }
                            else if (ri.IsLinkField())
                            {
                                IFieldMetaData field;
                                // For a link relation, the link's id field is added when the named
                                // field exists on the table.
                                if (table.Table.Fields.TryGetValue(ri.LinkFieldName, out field))
                                {
                                    q.AddFieldIfHasViewAccess(table.TableKey, field.Link.LinkIdFieldRef);
                                }
                            }
                        }
                    }
                    // FormMeta is replaced with a copy, so the original metadata object keeps its
                    // cells. The controls dictionary is copied whole, unviewable controls
                    // included; only each cell's ControlNames drop the unviewable controls.
                    if (unviewableControls.Count > 0)
                    {
                        var originalFormMeta = FormMeta;
                        var newFormMetaData = new FormMetaData
                        {
                            Description = originalFormMeta.Description,
                            DisplayName = originalFormMeta.DisplayName,
                            Controls = originalFormMeta.Controls.ToDictionary(kvp => kvp.Key, kvp => (FormControlMetaData)kvp.Value),
                            Name = originalFormMeta.Name,
                            Perspective = originalFormMeta.Perspective,
                            TableRef = originalFormMeta.TableRef,
                            Cells = new List<FormCellMetaData>()
                        };

                        FormMeta = newFormMetaData;
                        foreach (var originalFormCellMetaData in originalFormMeta.Cells)
                        {
                            var formCellMetaData = new FormCellMetaData
                            {
                                CellStyle = originalFormCellMetaData.CellStyle,
                                CellStyleExpression = originalFormCellMetaData.CellStyleExpression,
                                ColSpan = originalFormCellMetaData.ColSpan,
                                Column = originalFormCellMetaData.Column,
                                ControlPlacement = originalFormCellMetaData.ControlPlacement,
                                Row = originalFormCellMetaData.Row,
                                RowSpan = originalFormCellMetaData.RowSpan,
                                SectionBreak = originalFormCellMetaData.SectionBreak,
                                ControlNames = originalFormCellMetaData.ControlNames.Where(cn => !unviewableControls.Contains(cn)).ToList()
                            };
                            newFormMetaData.Cells.Add(formCellMetaData);
                        }
                    }

                    // Also keep a list of fields that may contain Relationship fields with related fields (e.g. [.[.[car_oid].carrier_oid].manager])
                    foreach (var name in FormMeta.Controls.Keys)
                    {
                        // Data controls whose field ref starts with '[' are related fields. The
                        // target table is resolved and the field at r.NextFieldRef is stored under
                        // the control name. A field whose metadata is not a FieldMetaData throws.
                        if ((FormMeta.Controls[name] is FormDataControlMetaData fc) && !string.IsNullOrEmpty(fc.FieldRef) && fc.FieldRef.StartsWith("["))
                        {
                            RelatedFieldReference r;
                            RelatedFieldReference.Parse(tableMeta, fc.FieldRef, out r, context);
                            if (Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(r.TableRef, context) is MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaData)
                            {
                                if (tableMetaData.Fields[r.NextFieldRef] is FieldMetaData nextField)
                                {
                                    ReferencedFields.Add(name, nextField);
                                }
                                else
                                {
                                    throw new InvalidCastException("Field should be inherited from the FieldMetaData.");
                                }
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Rule names are collected from the unfiltered metadata. RuleMeta then holds filtered
        /// rules: table-level rules with disabled ones removed when formName is null, otherwise the
        /// form's overridden rules.
        /// </summary>
        private void SetRuleMeta(ISessionContext context, string tableRef, string formName, bool forDesigner, DataLayer.Expressions.IExpressionPreparer expressionPreparer)
        {
            // grab meta for readonly and required rules to check against
            MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData metaData = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData>(tableRef, context);
            if (metaData != null)
            {
                if (metaData.ReadOnlyExpressions != null)
                {
                    BusObjectReadOnlyRules.AddRange(metaData.ReadOnlyExpressions.Keys);
                }

                if (metaData.RequiredExpressions != null)
                {
                    BusObjectRequiredRules.AddRange(metaData.RequiredExpressions.Keys);
                }
            }

            // filter disabled rules
            metaData = (formName == null) ?
                RuleMetaDataExtensions.FilterDisabled(metaData, context) :
                MetadataUtils.FindFilteredOverridenRuleMetaData(tableRef, formName, forDesigner, context);

            // prepare expressions
            RuleMeta = forDesigner ? (RuleMetaData)metaData : RuleMetaDataExtensions.PrepareExpressions(metaData, context, expressionPreparer);
        }

        /// <summary>
        /// Remove all display fields (visible in a list, etc) that cannot be real fields.
        /// These include things like related fields encoded as link types [.[car_oid]manager].
        /// sometimes form conversions may have caused them to appear when, but since they can't actually be
        /// real fields we remove them here.
        /// </summary>
        private static void RemoveNonExistentFields(HashSet<string> fields, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData formTableMeta)
        {
            // Example: with table fields {Subject}, the names "Subject", "[.[car_oid]manager]" and
            // "Owner->Name" stay, while "Ghost" is removed.
            fields.RemoveWhere(field => !formTableMeta.Fields.ContainsKey(field) && !field.StartsWith("[", StringComparison.Ordinal) && !field.Contains("->"));
        }

        /// <summary>
        /// Link validation is recorded in LinkValidationFields, except for list boxes and lookup
        /// combos. A ValidatedFields entry then replaces the dependency used for rights, but it is
        /// not stored in LinkValidationFields. Rights on the validation table are limited to
        /// create, change and delete.
        /// </summary>
        private void FillValidationTableDef(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData formTableMeta, string tableName, string fieldName, FormControlCategory category, ISessionContext context)
        {
            FieldValidationTable dependency = null;
            var link = formTableMeta.Fields[fieldName].Link;
            switch (category)
            {
                case FormControlCategory.ListBox:
                case FormControlCategory.LookupCombo:
                    // Nothing to do for listboxes/lookupcombos
                    break;
                default:
                    if (link != null && link.LinkTableRef != null)
                    {
                        dependency = CreateLinkValidationTableDef(link, context, tableName, fieldName);
                        LinkValidationFields[fieldName] = dependency;
                    }
                    break;
            }

            IValidatedFieldMetaData validation = null;
            formTableMeta.ValidatedFields.TryGetValue(fieldName, out validation);
            if (validation != null)
            {
                dependency = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validation, context);
            }

            if (dependency != null && dependency.ValidationTableRef != null)
            {
                var rights = Authorization.GetObjectRights(context, dependency.ValidationTableRef, SecurityRight.Create | SecurityRight.Change | SecurityRight.Delete);
                FieldValidationTableRights[fieldName] = rights;
            }
        }

        /// <summary>
        /// The store and display fields are the foreign table's primary key and display field,
        /// written as references to the other record; the definition is always enforced and has no
        /// condition.
        /// </summary>
        private FieldValidationTable CreateLinkValidationTableDef(MetaDataDefinition.Revisions.R1.ReadOnly.ILinkMetaData link, ISessionContext context, string tableName, string fieldName)
        {
            var foreignTableMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(link.LinkTableRef, context);

            return new FieldValidationTable
            {
                ValidationTableRef = link.LinkTableRef,
                ValidatedIdFieldRef = link.LinkIdFieldRef,
                StoreFieldRef = FieldRefOrigin.ToOtherRecord(foreignTableMeta.PrimaryKeyFieldRef),
                DisplayFieldRef = FieldRefOrigin.ToOtherRecord(foreignTableMeta.DisplayFieldRef),
                Enforced = true,
                Condition = null
            };
        }

        /// <summary>
        /// The base version returns false, so the constructor rethrows; an override that returns
        /// true swallows the error and leaves the control viewable.
        /// </summary>
        protected virtual bool HandleControlFieldException(ObjectQueryRelatedFieldException ex, ISessionContext sessionContext)
        {
            return false;
        }
    }
}
