/*
 * Works out which fields of a table a set of rules and expressions touch, for saving, for
 * per-field rule dependencies and for pulling values across linked records. PossibleTargetFields
 * and CollectLinkFieldAutoFillFieldReferences each expand a starting set breadth-first, using the
 * result or a visited set so that looping rule chains still end. The Collect* methods write into a
 * set or dictionary owned by the caller, so several calls can build up one result. Related
 * references are resolved by GetAutoFillRelatedFieldReference, which accepts only a matching link
 * field, a condition-free foreign-key relationship or a rel2 join keyed on the link's id field.
 * BuildAutoLinkRelationshipDictionary maps fields to the relationships that pull objects in
 * through them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Extensions;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Collections.Extensions;

namespace DataLayer
{
    /// <summary>
    /// Static helpers with no fields; every method works only on its arguments and on the metadata
    /// it loads through Meta.Readonly.
    /// </summary>
    public static class RuleDef
    {
        /// <summary>
        /// Collects the closure of fields reachable from the seed fields through auto-fill, link,
        /// validation and calculated rules. Starting names come from the seed, with nulls dropped,
        /// plus addFields. Each round adds its new names to the result and queues their auto-fill
        /// targets, their link id and category fields, their validated id field and any calculated
        /// field whose expression reads a name of the round. Example: with seed {"Customer"}, where
        /// Customer links through "CustomerId", the second round adds "CustomerId". table must not
        /// be null; rules may be null.
        /// </summary>
        public static HashSet<string> PossibleTargetFields<T>(ITableMetaData table,
            IRuleMetaData rules,
            IEnumerable<T> seed,
            Func<T, string> getFieldNameDelegate,
            IEnumerable<string> addFields = null)
        {
            var result = new HashSet<string>();

            var toAdd = new HashSet<string>(seed.Select(getFieldNameDelegate).Where(n => n != null));
            if (addFields != null)
                toAdd.AddRange(addFields);

            // The loop ends once a round yields no name outside result; names already in result
            // are skipped, so each field is expanded at most once.
            while (toAdd.Count != 0)
            {
                var addNext = new HashSet<string>();

                foreach (var name in toAdd.Where(s => !result.Contains(s)))
                {
                    result.Add(name);

                    // 'rules' may be null
                    if (rules != null && rules.AutoFill.TryGetValue(name, out var autoFill))
                        addNext.AddRange(autoFill.Keys);
                    
                    // Names the table does not define stay in the result, but only their auto-fill
                    // targets are followed.
                    if (table.Fields.TryGetValue(name, out var field))
                    {
                        if (field.Link != null && !string.IsNullOrEmpty(field.Link.LinkIdFieldRef))
                        {
                            addNext.Add(field.Link.LinkIdFieldRef);
                            if (!string.IsNullOrEmpty(field.Link.LinkCategoryFieldRef))
                                addNext.Add(field.Link.LinkCategoryFieldRef);
                        }

                        if (table.ValidatedFields.TryGetValue(name, out var vf) && !string.IsNullOrEmpty(vf.ValidatedIdFieldRef))
                            addNext.Add(vf.ValidatedIdFieldRef);
                        
                        // The test runs against the whole current round (toAdd), not just name, so
                        // the same calculated fields are found again for each name of the round;
                        // the HashSet keeps one copy.
                        foreach (var cp in table.CalculatedRules.Where(
                                     cp => cp.Value.CalculatedExpression != null && cp.Value.CalculatedExpression.FieldRefs != null && cp.Value.CalculatedExpression.FieldRefs.Any(cpf => toAdd.Contains(cpf))))
                            addNext.Add(cp.Key);
                    }
                }

                // addNext may hold names already in result; the Where on the next round filters
                // them out.
                toAdd = addNext;
            }

            // BeforeSaveValues fields are added after the loop, so their own links and rules are
            // not followed.
            if (rules != null)
                result.AddRange(rules.BeforeSaveValues.Select(r => r.FieldName));

            return result;
        }

        /// <summary>
        /// Adds each non-empty name that FieldRefOrigin.InThisRecord yields for the expression;
        /// nulls and empty strings are dropped.
        /// </summary>
        public static void CollectExpressionFields(IExpressionMetaData e, HashSet<string> fields)
        {
            fields.AddRange(FieldRefOrigin.InThisRecord(e).Where(f => !string.IsNullOrEmpty(f)));
        }

        /// <summary>
        /// Adds the fields read by the field's read-only, required and auto-fill rules. A rule
        /// counts unless its Disabled map exists and holds true for the field; a missing map or a
        /// missing entry means enabled. rules and its ReadOnlyExpressions, RequiredExpressions and
        /// AutoFill must not be null.
        /// </summary>
        public static void CollectFieldRulesFields(string fieldName, IRuleMetaData rules, HashSet<string> fields)
        {
            if (rules.ReadOnlyExpressions.TryGetValue(fieldName, out var readOnlyMeta))
            {
                if (rules.ReadOnlyDisabled == null || !rules.ReadOnlyDisabled.TryGetValue(fieldName, out var disabled) || !disabled)
                    CollectExpressionFields(readOnlyMeta, fields);
            }

            if (rules.RequiredExpressions.TryGetValue(fieldName, out var requiredMeta))
            {
                if (rules.RequiredDisabled == null || !rules.RequiredDisabled.TryGetValue(fieldName, out var disabled) || !disabled)
                {
                    // An enabled required rule also puts the field itself in the set, even when
                    // its expression reads nothing else.
                    fields.Add(fieldName);

                    CollectExpressionFields(requiredMeta, fields);
                }
            }

            // AutoFill is keyed by the source field; each enabled rule under it adds the fields
            // its expression reads.
            if (rules.AutoFill.TryGetValue(fieldName, out var autoFillDictionary))
            {
                foreach (var autoFill in autoFillDictionary.Values.Where(a => !a.Disable))
                    CollectExpressionFields(autoFill.AutoFillExpression, fields);
            }
        }

        /// <summary>
        /// Adds the fields read by the enabled default-value rule for the field. SingleOrDefault
        /// throws InvalidOperationException if more than one enabled default exists for the same
        /// field name; with none, nothing is added.
        /// </summary>
        public static void CollectFieldInitRulesFields(string fieldName, IRuleMetaData rules, HashSet<string> fields)
        {
            var initValue = rules.DefaultValues.SingleOrDefault(r => !r.Disable && r.FieldName == fieldName);
            if (initValue != null)
                CollectExpressionFields(initValue.Expression, fields);
        }

        /// <summary>
        /// Selects rules the same way as CollectFieldRulesFields, but records which rule type reads
        /// which fields. Read-only and required entries go under fieldName, auto-fill entries under
        /// each target field. Each rule builds its own set before it is merged in.
        /// </summary>
        public static void CollectFieldRulesFieldsWithRule(string fieldName, IRuleMetaData rules, Dictionary<string, List<RuleReferenceItem>> fields)
        {
            if (rules.ReadOnlyExpressions.TryGetValue(fieldName, out var readOnlyMeta))
            {
                if (rules.ReadOnlyDisabled == null || !rules.ReadOnlyDisabled.TryGetValue(fieldName, out var disabled) || !disabled)
                {
                    var referencedFields = new HashSet<string>();
                    CollectExpressionFields(readOnlyMeta, referencedFields);
                    if (referencedFields.Any())
                        AppendReferencedFields(fields, referencedFields, "ReadOnly", fieldName);
                }
            }

            if (rules.RequiredExpressions.TryGetValue(fieldName, out var requiredMeta))
            {
                if (rules.RequiredDisabled == null || !rules.RequiredDisabled.TryGetValue(fieldName, out var disabled) || !disabled)
                {
                    // Seeding the set with fieldName keeps the required entry non-empty, so it is
                    // recorded even when the expression has no field references.
                    var referencedFields = new HashSet<string>{fieldName};
                    CollectExpressionFields(requiredMeta, referencedFields);
                    if (referencedFields.Any())
                        AppendReferencedFields(fields, referencedFields, "Required", fieldName);
                }
            }

            CollectAutoFillReferences(fieldName, rules, fields);
        }

        /// <summary>
        /// For each enabled auto-fill driven by fieldName, records an "AutoFill" entry under the
        /// target field (the inner key) listing the fields its expression reads; expressions that
        /// read nothing are skipped.
        /// </summary>
        private static void CollectAutoFillReferences(string fieldName, IRuleMetaData rules, Dictionary<string, List<RuleReferenceItem>> fields)
        {
            if (rules.AutoFill.TryGetValue(fieldName, out var autoFillDictionary))
            {
                foreach (var autoFill in autoFillDictionary.Where(a => !a.Value.Disable))
                {
                    var referencedFields = new HashSet<string>();
                    CollectExpressionFields(autoFill.Value.AutoFillExpression, referencedFields);
                    if (referencedFields.Any())
                        AppendReferencedFields(fields, referencedFields, "AutoFill", autoFill.Key);
                }
            }
        }

        /// <summary>
        /// Merges one rule's referenced fields into fields under fieldName. A new key gets a
        /// one-item list, and a key with no item of this rule type gets a new item. When an item of
        /// that type already exists, the new fields are unioned into it. Example: sources X and Y
        /// both auto-fill "Total", reading {A} and {B}; "Total" ends up with one AutoFill item
        /// holding {A, B}.
        /// </summary>
        private static void AppendReferencedFields(Dictionary<string, List<RuleReferenceItem>> fields, HashSet<string> referencedFields, string ruleDefType, string fieldName)
        {
            if (!fields.ContainsKey(fieldName))
            {
                fields.Add(fieldName, new List<RuleReferenceItem>
                {
                    new RuleReferenceItem
                    {
                        RuleDefType = ruleDefType,
                        ReferencedFields = referencedFields
                    }
                });
            }
            else if (fields[fieldName].All(item => item.RuleDefType != ruleDefType))
            {
                fields[fieldName].Add(new RuleReferenceItem
                {
                    RuleDefType = ruleDefType,
                    ReferencedFields = referencedFields
                });
            }
            else
            {
                var existing = fields[fieldName].FirstOrDefault(item => item.RuleDefType == ruleDefType);
                existing?.ReferencedFields.AddRange(referencedFields);
            }
        }

        /// <summary>
        /// Collects into addFields the fields to read through the link field linkFieldName, so that
        /// linkAutoFill rules and the auto-fill chains they start on this table can be evaluated. A
        /// target that is itself a link field, filled by a bare field expression, has its chain's
        /// references re-based onto a matching link field of the link table. The name-to-key map
        /// for that field is stored in cascadeLinkTranslateFields. Other targets have their
        /// references mapped back onto the link table.
        /// </summary>
        public static void CollectLinkFieldAutoFillFieldReferences(ITableMetaData tableMeta, IRuleMetaData ruleMeta, string linkFieldName,
            string linkIdField, ITableMetaData linkTableMeta, IReadOnlyDictionary<string, IAutoFillRule> linkAutoFill, HashSet<string> addFields,
            Dictionary<string, Dictionary<string, string>> cascadeLinkTranslateFields, ISessionContext sessionContext, bool isForGrid = false)
        {
            // First, add the auto-fill expressions as they are
            AddAutoFillFields(tableMeta, linkFieldName, linkIdField, linkTableMeta, linkTableMeta, linkAutoFill, addFields, sessionContext);

            // Locate auto-fill expressions that reference fields in the link record
            var autoFilledFields = linkAutoFill.Keys.Where(f => ruleMeta.AutoFill.ContainsKey(f)).ToList();
            // visitedFields starts with the first level, so a target reached again through a later
            // rule is not queued twice, and cyclic auto-fill chains end.
            var visitedFields = new HashSet<string>(autoFilledFields);

            // Recurse through the expressions
            while (autoFilledFields.Count > 0)
            {
                var nextFields = new List<string>();

                foreach (var f in autoFilledFields)
                {
                    if (!ruleMeta.AutoFill.TryGetValue(f, out var fieldAutoFills))
                        continue;
                    
                    // Recurse through each auto-fill rule
                    if (tableMeta.Fields.TryGetValue(f, out var fmd) && fmd.Link != null && fmd.Link.LinkIdFieldRef != null && fmd.Link.LinkTableRef != null)
                    {
                        // Next level linked table meta
                        var nextLinkMeta = Meta.Readonly.Get<ITableMetaData>(fmd.Link.LinkTableRef, sessionContext);
                        // If the next table's metadata cannot be loaded, f adds no fields here,
                        // but its targets are still queued below.
                        if (nextLinkMeta != null)
                        {
                            // The re-basing path needs the link rule for f to be a bare field
                            // reference, so the field it copies from can be found. Any other
                            // expression, or no link rule for f, falls back to AddAutoFillFields
                            // against the next table.
                            if (linkAutoFill.TryGetValue(f, out var linkAutoFillRule) && linkAutoFillRule.AutoFillExpression.Tree.Kind == NodeKind.Field)
                            {
                                var fieldNode = linkAutoFillRule.AutoFillExpression.Tree as IFieldNode;
                                if (fieldNode != null && linkAutoFillRule.AutoFillExpression.FieldRefs != null && fieldNode.FieldIndex < linkAutoFillRule.AutoFillExpression.FieldRefs.Count)
                                {
                                    var fieldRef = linkAutoFillRule.AutoFillExpression.FieldRefs[fieldNode.FieldIndex];

                                    // sourceRef.NextFieldRef names the field on the link record
                                    // that f is filled from.
                                    var sourceRef = GetAutoFillRelatedFieldReference(tableMeta, fieldRef, linkFieldName, linkIdField, linkTableMeta, sessionContext);
                                    if (sourceRef != null)
                                    {
                                        // Find the related record field on this table that the current field points to
                                        var nextLinkField = linkTableMeta.Fields.Values.FirstOrDefault(lf =>
                                            lf.Link != null && lf.Link.LinkTableRef != null && lf.Link.LinkIdFieldRef != null &&
                                            (lf.Link.LinkTableRef == fmd.Link.LinkTableRef) &&
                                            (lf.Link.LinkIdFieldRef == sourceRef.NextFieldRef || lf.FieldName == sourceRef.NextFieldRef));

                                        // If there is a field link from the related field on this record to another record
                                        if (nextLinkField != null)
                                        {
                                            // dupChecking maps each NextFieldRef read by f's
                                            // auto-fills to a key of the form "[" + rel key + "]"
                                            // + field. An ApplicationException is thrown if one
                                            // name would get two different keys.
                                            var dupChecking = new Dictionary<string, string>();
                                            
                                            // fieldAutoFills holds the rules f drives on this
                                            // table. Their references are resolved through f's own
                                            // link into nextLinkMeta, then keyed under
                                            // nextLinkField of the link table.
                                            foreach (var kvp in fieldAutoFills)
                                            {
                                                // Get all related field refs from the auto fill expression
                                                foreach (var r in FieldRefOrigin.InThisRecord(kvp.Value.AutoFillExpression))
                                                {
                                                    // Get the RelatedFieldReference instance
                                                    var referencedAutoFillField = GetAutoFillRelatedFieldReference(tableMeta, r, fmd.FieldName, fmd.Link.LinkIdFieldRef, nextLinkMeta, sessionContext);
                                                    if (referencedAutoFillField != null)
                                                    {
                                                        var relatedTableSpecifier = RelatedTableSpecifier.MakeLinkField(nextLinkMeta.TableRef, nextLinkField.FieldName);
                                                        var referencedKey = $"[{relatedTableSpecifier.MakeRelKey()}]{referencedAutoFillField.NextFieldRef}";
                                                        addFields.Add(referencedKey);
                                                        
                                                        if (dupChecking.ContainsKey(referencedAutoFillField.NextFieldRef))
                                                        {
                                                            if (dupChecking[referencedAutoFillField.NextFieldRef] != referencedKey)
                                                                throw new ApplicationException(string.Format("Failed to add field {0}.", referencedAutoFillField.NextFieldRef));
                                                        }
                                                        else
                                                            dupChecking.Add(referencedAutoFillField.NextFieldRef, referencedKey);
                                                    }
                                                }
                                            }
                                            
                                            // The map replaces any earlier one stored under the
                                            // same field.
                                            if (dupChecking.Count > 0)
                                                cascadeLinkTranslateFields[fmd.FieldName] = dupChecking;
                                        }
                                    }
                                }
                            }
                            else
                                AddAutoFillFields(tableMeta, fmd.FieldName, fmd.Link.LinkIdFieldRef, linkTableMeta, nextLinkMeta, fieldAutoFills, addFields, sessionContext);
                        }
                    }
                    else
                    {
                        // Add those references back to 'linkTableMeta' (Down-stream relations)
                        foreach (var af in fieldAutoFills)
                        {
                            // All of FieldRefs is tried here, not only in-record ones. A reference
                            // is kept only when it resolves through linkFieldName/linkIdField onto
                            // linkTableMeta's table. Marking it visited stops it from being queued
                            // as an auto-fill source later.
                            foreach (var r in af.Value.AutoFillExpression.FieldRefs)
                            {
                                var sourceRef = GetAutoFillRelatedFieldReference(tableMeta, r, linkFieldName, linkIdField, linkTableMeta, sessionContext);
                                if (sourceRef != null && sourceRef.TableRef == linkTableMeta.TableRef)
                                {
                                    addFields.Add(sourceRef.NextFieldRef);
                                    visitedFields.Add(sourceRef.NextFieldRef);
                                }
                            }
                        }
                    }

                    // Add fields that are also auto-filled to the recursion (Update-stream relations)
                    foreach (var field in fieldAutoFills.Where(a => !visitedFields.Contains(a.Key) && ruleMeta.AutoFill.ContainsKey(a.Key)))
                    {
                        // Only targets that drive auto-fill rules of their own are queued; any
                        // other target ends its chain here.
                        nextFields.Add(field.Key);
                        visitedFields.Add(field.Key);
                    }
                }

                autoFilledFields = nextFields;
            }
        }

        /// <summary>
        /// Adds to addFields the fields of linkTableMeta that linkAutoFill expressions read. In a
        /// reference starting with "(other)", every occurrence of that text becomes "[link:" +
        /// linkFieldName + "]"; e.g. "(other)Name" with link field "Customer" becomes
        /// "[link:Customer]Name". Related references are resolved only when linkTableMeta and
        /// parentLinkTableMeta share a TableRef. They are kept if the resolved field exists on
        /// linkTableMeta or is itself related. Plain names are kept if linkTableMeta defines them;
        /// anything else is dropped.
        /// </summary>
        private static void AddAutoFillFields(ITableMetaData tableMeta, string linkFieldName, string linkIdField, ITableMetaData parentLinkTableMeta,
            ITableMetaData linkTableMeta, IReadOnlyDictionary<string, IAutoFillRule> linkAutoFill, HashSet<string> addFields, ISessionContext sessionContext)
        {
            var linkRelatedTableRef = "[link:" + linkFieldName + "]";

            var references = linkAutoFill.Values
                .SelectMany(a => a.AutoFillExpression.FieldRefs.Select(f => f.StartsWith("(other)") ? f.Replace("(other)", linkRelatedTableRef) : f));
            foreach (var fr in references)
            {
                if (fr.IsRelatedFieldReference() && linkTableMeta.TableRef.Equals(parentLinkTableMeta.TableRef))
                {
                    // This field is a related field reference, relative to linkTableMeta
                    var sourceRef = GetAutoFillRelatedFieldReference(tableMeta, fr, linkFieldName, linkIdField, linkTableMeta, sessionContext);
                    if (sourceRef != null && (linkTableMeta.Fields.ContainsKey(sourceRef.NextFieldRef) || sourceRef.NextFieldRef.IsRelatedFieldReference()))
                        addFields.Add(sourceRef.NextFieldRef);
                }
                else if (linkTableMeta.Fields.ContainsKey(fr))
                {
                    // NextFieldRef is simply a field reference on linkIdField
                    addFields.Add(fr);
                }
                // else a more indirect field, but we won't be expecting that, so we don't care
            }
        }

        /// <summary>
        /// Parses fieldRef relative to tableMeta and returns it only when it reaches linkTableMeta
        /// through the given link. A link field must be named linkFieldName. A relationship must be
        /// a foreign-key join with no condition, from linkIdField to the link table's primary key
        /// in other-record form. A rel2 must target linkTableMeta's table with no link table, an
        /// unconditional join, master not here and linkIdField as its foreign key. In every other
        /// case, a failed parse included, the method returns null.
        /// </summary>
        private static RelatedFieldReference GetAutoFillRelatedFieldReference(ITableMetaData tableMeta, string fieldRef,
            string linkFieldName, string linkIdField, ITableMetaData linkTableMeta, ISessionContext sessionContext)
        {
            RelatedFieldReference result = null;
            if (RelatedFieldReference.Parse(tableMeta, fieldRef, out result, sessionContext))
            {
                if (result.IsLinkField())
                {
                    if (result.LinkFieldName == linkFieldName)
                        return result;
                }
                else if (result.IsRelationship())
                {
                    // Restrict navigation to 1:1 relations, so the user cannot create unreasonable expressions
                    // Should an expression be evaluated against multiple records, the evaluated sideeffects are very likely not what the user would expect
                    var rel = tableMeta.FindRelationship(sessionContext, linkTableMeta, result.RelationshipTag);
                    if (rel != null &&
                        rel.Implementation == RelationshipImplementation.Foreignkey &&
                        rel.ForeignKey != null &&
                        rel.Condition == null &&
                        rel.ForeignKey.FKField == linkIdField &&
                        rel.ForeignKey.PKField == linkTableMeta.PrimaryKeyFieldRef.ToOtherRecord())
                        return result;
                }
                else if (result.IsRel2())
                {
                    // Same restriction as above
                    if (tableMeta.Rel2.TryGetValue(result.Rel2Name, out var rel2) &&
                        rel2.TableRefThere == linkTableMeta.TableRef &&
                        rel2.LinkTable == null &&
                        rel2.JoinCondition != null &&
                        rel2.JoinCondition.Condition == null &&
                        !rel2.MasterHere && rel2.JoinCondition.ForeignKeyField == linkIdField)
                        return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps fields of this table to the relationships that pull in objects through them,
        /// meaning those with IncludeObjectsFromFields. For a derived table, base-type
        /// relationships are added as well. A key already present, from this table or from an
        /// earlier base type, keeps its first definition, because the Where runs lazily while
        /// entries are being added. connection is passed through to the metadata loads.
        /// </summary>
        public static Dictionary<string, List<RelationshipRef>> BuildAutoLinkRelationshipDictionary(ISessionContext sessionContext, ITableMetaData tableMeta, IConnection connection = null)
        {
            var autoLinkRelationshipDictionary = new Dictionary<string, List<RelationshipRef>>();
            var autoLinkRelationships = tableMeta.Relationships
                .Where(r => r.Value.IncludeObjectsFromFields != null)
                .ToDictionary(r => r.Key, r => r.Value);
            
            // All auto-links should also include the relationships on the parent classes
            if (TableExtension.IsDerivedType(tableMeta))
            {
                foreach (var rel in tableMeta.GetBaseTypes(sessionContext, connection)
                             .SelectMany(m => m.Relationships
                                 .Where(r => r.Value.IncludeObjectsFromFields != null && !autoLinkRelationships.ContainsKey(r.Key))))
                {
                    autoLinkRelationships.Add(rel.Key, rel.Value);
                }
            }

            foreach (var rel in autoLinkRelationships)
            {
                // Find the fields in this table that reference specific part of the join condition on the relationship
                // Currently primary and foreign key fields only (no complex expression evaluation)
                foreach (var field in rel.Value.IncludeObjectsFromFields)
                {
                    // Only names that IfInThisRecord passes to the callback are recorded; one
                    // field may collect several relationships.
                    field.Field.IfInThisRecord(fieldName =>
                        AddAutoLinkRelationshipsToDictionary(sessionContext, tableMeta, fieldName, rel.Key, rel.Value.Tag,
                            autoLinkRelationshipDictionary, connection));
                }
            }

            return autoLinkRelationshipDictionary;
        }

        /// <summary>
        /// Appends relKey's table and relationshipTag under fieldName. It skips this when the
        /// related table's metadata cannot be loaded, or when the field already brings that table
        /// in. That is the case when it is the id field of a link field, or of a validated field
        /// whose validation list reads from that table, with IsSameDbTable matching the related
        /// table.
        /// </summary>
        private static void AddAutoLinkRelationshipsToDictionary(ISessionContext sessionContext, ITableMetaData tableMeta, string fieldName, string relKey, string relationshipTag,
            Dictionary<string, List<RelationshipRef>> autoLinkRelationshipDictionary, IConnection connection = null)
        {
            var tableRef = relKey.TableRefFromRelationshipKey();
            var relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext, connection);
            if (relatedTableMeta == null)
                return;

            // Detect if the relationships pulls objects based on link and/or validator fields
            // If so, no need to include the field explicitly
            if (tableMeta.Fields.Values
                .Where(f => f.Link != null && f.Link.LinkTableRef != null && f.Link.LinkIdFieldRef == fieldName)
                .Any(f => TableExtension.IsSameDbTable(relatedTableMeta, f.Link.LinkTableRef)) ||
                tableMeta.ValidatedFields.Values
                    .Where(f => f.ValidatedIdFieldRef == fieldName)
                    .Select(f => Meta.Readonly.Get<IValidationListDefinition>(f.ValidatorRef, sessionContext, connection))
                    .Any(vlist => vlist != null && TableExtension.IsSameDbTable(relatedTableMeta, vlist.TableRef)))
            {
                // No need to explicitly include this field
                return;
            }

            // The list is created on first use; later relationships for the same field are
            // appended without any duplicate check.
            if (!autoLinkRelationshipDictionary.TryGetValue(fieldName, out var relationshipRefList))
                autoLinkRelationshipDictionary.Add(fieldName, relationshipRefList = new List<RelationshipRef>());
            
            relationshipRefList.Add(new RelationshipRef{TableRef = tableRef, RelationshipTag = relationshipTag});
        }
    }
}
