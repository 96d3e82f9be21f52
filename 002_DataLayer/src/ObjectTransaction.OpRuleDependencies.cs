/*
 * Lazily builds and caches, per object operation, the autofill rule graph and related lookups that
 * decide which fields to refill, and in what order, when fields change. ActiveAutoFillRules copies
 * the configured rules and makes the members of a complex field share one merged rule collection.
 * SortedAutoFillFields topologically sorts the rule targets from that data, and
 * AutoFillDependencies then indexes those targets by trigger, adding extra triggers for fields
 * referenced in rule expressions. The dirty-field views order pending autofill and calculated
 * fields using these caches, and the push-relationship members link relationships that carry
 * update fields to the link operations that add them. Most caches are filled on first read and
 * reused while their backing field is non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using DataLayer.Transaction;
using ServiceManager.Encryption;
using MetaDataDefinition.Revisions.R1.ReadOnly.Extension;
using DataLayer.TableBase;
using LinkOpKind = DataLayer.Transaction.LinkOp.Kind;

namespace DataLayer
{
    public partial class ObjectTransaction
    {
        public partial class ObjectOp
        {
#region Properties
            // Indexed by trigger field name. The key is NOT the target field being autofilled!
            // We index by the trigger field since we typically have that and we need to find which fields to autofill. 
            // If we indexed by the target field, we would have to search all the collections of target fields in
            // editing rules to find other autofill fields in the same collection.
            private Dictionary<string, HashSet<AutoFillField>> AutoFillDependencies 
            {
                // Built on first read, then returned unchanged while _autoFillDependencies is
                // non-null.
                get 
                {
                    if (_autoFillDependencies == null)
                    {
                        var sortedFields = SortedAutoFillFields.ToList();
                        // Trigger order follows target order: for each target in dependency order,
                        // the triggers whose rule set contains it are appended, and Distinct keeps
                        // only each trigger's first position. E.g. sorted targets [B, C] with
                        // rules A→{C} and D→{B} give triggers [D, A].
                        var triggerFields = sortedFields
                            .SelectMany(f => ActiveAutoFillRules.Where(p => p.Value.ContainsKey(f)).Select(p=>p.Key))
                            .Distinct().ToList();

                        var map = new Dictionary<string, SortedDictionary<string, AutoFillField>>();       // an autofill field can be a trigger for other autofill fields.

                        // One comparer instance, built from the sorted target list, is shared by
                        // every inner map, so all triggers order their targets the same way.
                        var relativeFieldComparer = new FieldDependencyComparer(sortedFields);

                        foreach (var kvp in ActiveAutoFillRules)            // for each beginning autoFill
                        {
                            // Triggers that share one rule collection after the complex-field
                            // merge still get separate AutoFillField objects, each naming its own
                            // key as TriggerFieldName.
                            var dependentFieldToAutofillRulesMap = new SortedDictionary<string, AutoFillField>(kvp.Value.ToDictionary(p => p.Key, p => new AutoFillField
                            {
                                TriggerFieldName = kvp.Key,
                                FieldName = p.Key,
                                Rule = p.Value,
                            }), relativeFieldComparer);

                            // Keys come from a dictionary, so Add never meets a duplicate here.
                            map.Add(kvp.Key, dependentFieldToAutofillRulesMap);

                        }

                        // need to make sure business objects that are in a complex field aggregation like user, or group count for complex field
                        // dependencies. InsertOrUpdate new autoFill fields if necessary.

                        foreach(var af in triggerFields.ToList())
                        {
                            // Iterates a snapshot because triggers discovered below are inserted
                            // into the live list; those new triggers are not expanded in turn.
                            // map[af] always succeeds, since every trigger came from
                            // ActiveAutoFillRules, whose keys were all added to map.
                            var afField = Table.Fields[af];
                            var afRules = map[af];
                            foreach(var targetField in afRules.Keys.ToList())
                            {
                                var afRule = afRules[targetField];
                                var autoFillExpressionFields = afRule.Rule.AutoFillExpression.FieldRefs.Where(f => f != targetField && f[0] != '(' && f[0] != '[');      // ignore this autofill field - dependency is on itself - otherwise subexpressions, table variables aren't part of the trigger list
                                foreach (var autoFillExpressionField in autoFillExpressionFields)
                                {
                                    IFieldMetaData autoFillExpressionMetaData;
                                    // Same exclusion as in SortedAutoFillFields: no extra trigger
                                    // when trigger and referenced field are both complex and one
                                    // lists the other among its components. When TryGetValue fails
                                    // the out value is null, and the next statement relies on that
                                    // to keep the raw reference name.
                                    if (    Table.Fields.TryGetValue(autoFillExpressionField, out autoFillExpressionMetaData)
                                        &&
                                            afField.IsComplexField()        // don't autofill components of the source field in the rule because they get updated together as a side effect of the source field being updated.
                                        &&
                                            autoFillExpressionMetaData.IsComplexField()
                                        &&
                                            (afField.ComponentFieldNames().Contains(autoFillExpressionField) || autoFillExpressionMetaData.ComponentFieldNames().Contains(af))
                                        )
                                    {
                                        continue;
                                    }
                                    var autoFillTriggerField = autoFillExpressionMetaData != null && autoFillExpressionMetaData.IsComplexLinkField() ? autoFillExpressionMetaData.IdFieldName() : autoFillExpressionField;     // If the autofill field is a complex field, we really mean the id field of the expression for our new trigger field.
                                    SortedDictionary<string, AutoFillField> newMap;
                                    // A referenced field with no rules of its own gets a new inner
                                    // map so it can act as a trigger.
                                    if (!map.TryGetValue(autoFillTriggerField, out newMap))
                                    {
                                        newMap = new SortedDictionary<string, AutoFillField>(relativeFieldComparer);
                                        map.Add(autoFillTriggerField, newMap);
                                    }
                                    // An existing entry for the target under this trigger wins,
                                    // whether a configured rule or an earlier reference. E.g. if
                                    // the expression refers to the trigger itself, newMap is
                                    // afRules and the target is already present. New entries carry
                                    // IsFieldReferecenceTrigger to set them apart from configured
                                    // triggers.
                                    if(!newMap.ContainsKey(targetField))
                                    {
                                        newMap.Add(targetField, new AutoFillField
                                        {
                                            TriggerFieldName = autoFillTriggerField, 
                                            FieldName = targetField,
                                            Rule = afRule.Rule,
                                            IsFieldReferecenceTrigger = true
                                        });
                                    }

                                    // IndexOf(af) always finds af, because the list only grows and
                                    // af was taken from it.
                                    if(!triggerFields.Contains(autoFillTriggerField))
                                    {
                                        triggerFields.Insert(triggerFields.IndexOf(af), autoFillTriggerField);      // this gets inserted just above the trigger field it references - essentially 'pushing down' the intermediate user field - it's a disjoint subgraph
                                    }
                                }
                            }
                        }
                        
                        _autoFillDependencies = new Dictionary<string, HashSet<AutoFillField>>();

                        // Triggers are visited using a comparer built from triggerFields, so a
                        // trigger added for a referenced field comes just before the trigger that
                        // referenced it.
                        foreach (var kvp in map.OrderBy(p => p.Key, new FieldDependencyComparer(triggerFields)))         // spin through the trigger fields and add their dependent fields to the trigger list
                        {
                            var dependentFields = new HashSet<AutoFillField>(kvp.Value.Values);       // kvp.Value is a sorted dictionary based on the dependencies (sorted by key (depencency target field))
                            _autoFillDependencies.Add(kvp.Key, dependentFields);
                        }
                    }
                    return _autoFillDependencies;
                }
            }
            /// <summary>
            /// Returns only fields that are targets of some rule, in topological order of a graph
            /// whose nodes are triggers, targets and fields referenced in rule expressions. The
            /// value is stored as a List&lt;string&gt;, which AutoFillDependencyComparer relies on
            /// when it casts it.
            /// </summary>
            internal IEnumerable<string> SortedAutoFillFields
            {
                get
                {
                    if (_sortedAutoFillFields == null)
                    {
                        var g = new Transaction.DependencyGraph<string>{BusinessObjectName = Table.DesignerName };
                        // Triggers that are not fields of Table are skipped, so their targets
                        // enter the graph only through other triggers.
                        foreach (var kvp in ActiveAutoFillRules)
                        {
                            var autoFillFieldName = kvp.Key;
                            IFieldMetaData autoFillFieldMetaData;
                            if (Table.Fields.TryGetValue(autoFillFieldName, out autoFillFieldMetaData))
                            {
                                foreach(var kvp2 in kvp.Value)              // the operation of autofilling the relative field actually affects the autofill field being operated on
                                {
                                    // Each target is linked to its trigger via
                                    // AddDependency(trigger, target).
                                    g.AddDependency(autoFillFieldName, kvp2.Key);
                                }
                                foreach (var autoFillRulePair in kvp.Value)
                                {
                                    // Same filter as in AutoFillDependencies: the target itself
                                    // and references starting with '(' or '[' are left out.
                                    var autoFillExpressionFields = autoFillRulePair.Value.AutoFillExpression.FieldRefs.Where(f => f != autoFillRulePair.Key && f[0] != '(' && f[0] != '[');
                                    foreach (var autoFillExpressionField in autoFillExpressionFields)
                                    {
                                        IFieldMetaData autoFillExpressionMetaData;
                                        // Adds the edge unless the trigger is complex, the
                                        // reference is a complex table field, and one of the two
                                        // lists the other among its components; this is the
                                        // negation of the skip test in AutoFillDependencies.
                                        // Short-circuiting means autoFillExpressionMetaData is
                                        // read only after TryGetValue has succeeded.
                                        if (     !autoFillFieldMetaData.IsComplexField() 
                                            ||  
                                                (
                                                    !Table.Fields.TryGetValue(autoFillExpressionField, out autoFillExpressionMetaData) 
                                                ||  
                                                    (
                                                        !autoFillExpressionMetaData.IsComplexField()
                                                    || (
                                                            !autoFillFieldMetaData.ComponentFieldNames().Contains(autoFillExpressionField) 
                                                        &&  
                                                            !autoFillExpressionMetaData.ComponentFieldNames().Contains(autoFillFieldName))
                                                    )
                                                )
                                            )
                                        {
                                            // Links the referenced field to the target in the same
                                            // AddDependency(source, target) order used for trigger
                                            // edges.
                                            g.AddDependency(autoFillExpressionField, autoFillRulePair.Key);
                                        }
                                    }
                                }
                            }
                        }
                        // Distinct keeps the first occurrence of each name in the sort output.
                        var sortedFields = g.TopologicalSort().Distinct().ToList();
                        // Keeps only names that are a target in some rule set, in sorted order, so
                        // triggers and referenced fields that are never autofilled drop out. E.g.
                        // a sort of [A, B, C] where only B and C are targets gives [B, C].
                        _sortedAutoFillFields = sortedFields.SelectMany(f=>ActiveAutoFillRules.Values.SelectMany(a => a.Keys.Where(k => k == f))).Distinct().ToList();
                    }

                    return _sortedAutoFillFields;
                }
            }

            /// <summary>
            /// Copies Rules.AutoFill into new nested dictionaries, so the merging below never
            /// changes the configured rules. Then, for each complex field, it makes the master and
            /// its components share the key's rule collection.
            /// </summary>
            private Dictionary<string, Dictionary<string, IAutoFillRule>> ActiveAutoFillRules
            {
                get
                {
                    if(_activeAutoFillRules == null)
                    {
                        _activeAutoFillRules = Rules.AutoFill.ToDictionary(p=>p.Key, p=>new Dictionary<string, IAutoFillRule>(p.Value.ToDictionary(p2=>p2.Key, p2 => p2.Value)));

                        // Loops over a snapshot of the original keys because master and component
                        // names are added inside the loop; those added names are not visited
                        // themselves.
                        foreach(var key in _activeAutoFillRules.Keys.ToList())
                        {
                            IFieldMetaData keyField;
                            if(Table.Fields.TryGetValue(key, out keyField))
                            {
                                // If we are updating the left button in a double-button group the right button also needs to run the same rules, which are attached to the left.
                                // That is how we map it to a GUI together - the right button has no rules. Server side, we can just merge these rule collections.
                                if (keyField.IsComplexField())
                                {
                                    // masterField is read with the indexer, so the master name
                                    // returned by ComplexFieldName must be a field of Table.
                                    var masterFieldName = keyField.ComplexFieldName();
                                    var masterField = Table.Fields[masterFieldName];
                                    var keyRuleCollection = _activeAutoFillRules[key];
                                    // A master with no rules of its own simply shares the key's
                                    // collection instance; a master holding a different collection
                                    // is merged below.
                                    if(!_activeAutoFillRules.ContainsKey(masterFieldName))      
                                    {
                                        _activeAutoFillRules.Add(masterFieldName, keyRuleCollection);
                                    }
                                    else if (masterFieldName != key && keyRuleCollection != _activeAutoFillRules[masterFieldName])
                                    {
                                        // Rules for targets the key lacks are added to the key's
                                        // collection; a target ruled by both keeps the key's rule,
                                        // and the clash is logged as DAT-LYR-002300.
                                        foreach(var pair in _activeAutoFillRules[masterFieldName])
                                        {
                                            if(!keyRuleCollection.ContainsKey(pair.Key))
                                            {
                                                keyRuleCollection.Add(pair.Key, pair.Value);        // wind these in to the key rule collection of rules
                                            }
                                            else
                                            {
                                                _logger.LogError("DAT-LYR-002300",
                                                    SubSystemID.DataLayer,
                                                    LoggingContext.FromHttpContext(_sessionContext.GetHttpContext()),
                                                    S._S("Merging of editing rules from fields {0} and {1} in {2} failed. Duplicate rules defined for field {3}.", key, masterFieldName, Table.DesignerName, pair.Key));
                                            }
                                        }
                                        // Repointing makes both names refer to one instance, so
                                        // the reference check skips this pair when the master's
                                        // own key is processed later.
                                        _activeAutoFillRules[masterFieldName] = keyRuleCollection;
                                    }
                                    // Components are handled like the master, with duplicates
                                    // logged as DAT-LYR-002301, so after this key the key, master
                                    // and components share one collection; the key itself is
                                    // skipped by the component != key test.
                                    foreach(var component in masterField.ComponentFieldNames())
                                    {
                                        if(!_activeAutoFillRules.ContainsKey(component))      
                                        {
                                            _activeAutoFillRules.Add(component, keyRuleCollection);
                                        }
                                        else if (component != key && keyRuleCollection != _activeAutoFillRules[component])
                                        {
                                            foreach(var pair in _activeAutoFillRules[component])
                                            {
                                                if(!keyRuleCollection.ContainsKey(pair.Key))
                                                {
                                                    keyRuleCollection.Add(pair.Key, pair.Value);        // wind these in to the key rule collection of rules
                                                }
                                                else
                                                {
                                                    _logger.LogError("DAT-LYR-002301",
                                                        SubSystemID.DataLayer,
                                                        LoggingContext.FromHttpContext(_sessionContext.GetHttpContext()),
                                                        S._S("Merging of editing rules from fields {0} and {1} in {2} failed. Duplicate rules defined for field {3}.", key, component, Table.DesignerName, pair.Key));
                                                }
                                            }
                                            _activeAutoFillRules[component] = keyRuleCollection;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return _activeAutoFillRules;
                }
            }

            /// <summary>
            /// Holds pending autofill fields in dependency order. It is rebuilt only when it is
            /// empty and _dirtyAutoFillFields has entries. Each dirty field is cloned into the list
            /// and the original is then Reset.
            /// </summary>
            private List<AutoFillField> DirtyOrderedAutoFillFields
            {
                get
                {
                    if(_dirtyOrderedAutoFillFields == null)
                    {
                        _dirtyOrderedAutoFillFields = new List<AutoFillField>();
                    }
                    if (_dirtyAutoFillFields.Any() && !_dirtyOrderedAutoFillFields.Any())
                    {
                        foreach (var autoFillField in _dirtyAutoFillFields.OrderBy(a=>a, AutoFillDependencyComparer))
                        {
                            _dirtyOrderedAutoFillFields.Add(autoFillField.Clone());   
                            autoFillField.Reset();
                        }
                        // Replaces each conditionally dirty clone's predecessor with the list
                        // entry equal to it, keeping the links inside the ordered list; it becomes
                        // null when nothing matches, and SingleOrDefault throws if two entries are
                        // equal.
                        foreach(var autoFillField in _dirtyOrderedAutoFillFields.Where(a=>a.IsConditionallyDirty))
                        {
                            autoFillField.ConditionallyDirtyPredecessor = _dirtyOrderedAutoFillFields.SingleOrDefault(a => a.Equals(autoFillField.ConditionallyDirtyPredecessor));
                        }
                    }
                    return _dirtyOrderedAutoFillFields;
                }
            }

            private AutoFillFieldDependencyComparer AutoFillDependencyComparer
            {
                get
                {
                    // The as-cast yields a List<string> because SortedAutoFillFields stores a
                    // ToList result; the comparer is built once from that order.
                    return _autoFillDependencyComparer ?? (_autoFillDependencyComparer = new AutoFillFieldDependencyComparer(SortedAutoFillFields as List<string>));
                }
            }
            /// <summary>
            /// Rebuilt only when it is empty and calculated fields are dirty. It keeps each dirty
            /// field that appears in some CalculatedDependencies list, added in the order the lists
            /// are walked; the HashSet drops repeats, and a dirty field listed in no dependency
            /// list is left out.
            /// </summary>
            private HashSet<string> DirtyOrderedCalculatedFields
            {
                get
                {
                    if (_dirtyOrderedCalculatedFields == null)
                    {
                        _dirtyOrderedCalculatedFields = new HashSet<string>();
                    }
                    if (_dirtyCalculatedFields.Any() && !_dirtyOrderedCalculatedFields.Any())
                    {
                        foreach (var dependentField in CalculatedDependencies.Keys.SelectMany(k=>CalculatedDependencies[k].Where(f=>_dirtyCalculatedFields.Contains(f))))
                        {
                            _dirtyOrderedCalculatedFields.Add(dependentField);                            
                        }
                    }
                    return _dirtyOrderedCalculatedFields;
                }
            }

            private HashSet<string> PushRelationships
            {
                get
                {
                    // Reads the backing field into a local, so the value returned is the one read
                    // or just built.
                    var pushRelationships = _pushRelationships;
                    if(pushRelationships == null)
                    {
                        // Relationships contribute DesignerName and Table.Rel2 entries contribute
                        // HereName, each only when it has at least one update field; Union drops
                        // names found in both.
                        pushRelationships = _pushRelationships = new HashSet<string>(
                            Relationships.Values.Where(r => r.UpdateFields != null && r.UpdateFields.Any()).Select(r => r.DesignerName)
                            .Union(
                            Table.Rel2.Values.Where(r2 => r2.UpdateFields != null && r2.UpdateFields.Any()).Select(r2=> r2.HereName)));
                    }
                    return pushRelationships;
                }
            }

            private Dictionary<string, HashSet<string>> RelationshipPushFieldMap    // key = right field of relationship, value = set of relationship names
            {
                get
                {
                    if(_relationshipPushFieldMap == null)
                    {
                        _relationshipPushFieldMap = new Dictionary<string, HashSet<string>>();
                        // Only right fields present in Table.Fields are indexed, and a field
                        // pushed by several relationships maps to all of their names.
                        foreach (var r in Relationships.Values.Where(r => r.UpdateFields != null))
                        {
                            foreach (var rightField in r.UpdateFields.Where(u=>u.RightField != null && Table.Fields.ContainsKey(u.RightField)).Select(u => u.RightField))
                            {
                                HashSet<string> relationshipSet;
                                if (!_relationshipPushFieldMap.TryGetValue(rightField, out relationshipSet))
                                {
                                    relationshipSet = new HashSet<string>();
                                    _relationshipPushFieldMap.Add(rightField, relationshipSet);
                                }
                                relationshipSet.Add(r.DesignerName);
                            }
                        }
                        // Rel2 entries are recorded by HereName, matching the names
                        // PushRelationships uses for them.
                        foreach (var r2 in Table.Rel2.Values.Where(r => r.UpdateFields != null))
                        {
                            foreach (var rightField in r2.UpdateFields.Where(u => u.RightField != null && Table.Fields.ContainsKey(u.RightField)).Select(u => u.RightField))
                            {
                                HashSet<string> relationshipSet;
                                if (!_relationshipPushFieldMap.TryGetValue(rightField, out relationshipSet))
                                {
                                    relationshipSet = new HashSet<string>();
                                    _relationshipPushFieldMap.Add(rightField, relationshipSet);
                                }
                                relationshipSet.Add(r2.HereName);
                            }
                        }
                    }
                    return _relationshipPushFieldMap;
                }
            }

            private bool HasPushRelationshipLinkOps
            {
                get
                {
                    // Only Add link ops count; e.g. a Remove op on a push relationship still gives
                    // false.
                    return LinkOps.Any(l => l.OpKind == LinkOpKind.Add && PushRelationships.Contains(l.RelationshipName));
                }
            }
#endregion
#region Methods
            /// <summary>
            /// linkOps is always assigned, and is empty when nothing matches, so callers may read
            /// it after a false return.
            /// </summary>
            private bool TryGetMatchingLinkOps(HashSet<string> relationships, out List<LinkOp> linkOps)
            {
                linkOps = LinkOps.Where(l => l.OpKind == LinkOpKind.Add && relationships.Contains(l.RelationshipName)).ToList();
                return linkOps.Any();
            }
#endregion
        }
    }
}
