/*
 * Moves metadata from the table named by _fromTableRef to the one named by _toTableRef. Some
 * methods create target-side items: generic metadata, user business rules, forms, layouts and
 * grids. The Update…References methods rewrite references inside items that already exist. Most
 * updaters collect ids from Meta.Readonly, load each item from Meta.Writable, change it, and save
 * it only when something changed, usually stamping LastModified in UTC. Each method that reaches a
 * store passes the same session context and connection down, so a caller can run the whole
 * migration on one connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.BusinessRules;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.MetadataServices
{
    public partial class MetadataMigrate
    {
        /// <summary>
        /// Upserts the migrated form of each T that belongs to the source table, keyed by the
        /// migrated Id. IsOfFromTable only recognises rule, rule override, quick action, search and
        /// validation list metadata, so any other T yields no items.
        /// </summary>
        private void InsertOrUpdateMetadata<T>(ISessionContext sessionContext, IConnection outerConnection = null)
            where T : class, IMetaData, IReadOnlyMetaData
        {
            var items = Meta.Readonly.GetAll<T>(sessionContext, outerConnection).Where(IsOfFromTable).ToList();
            foreach (var item in items)
            {
                // The first part of GetId's result is required; a one-element result passes null
                // as the second argument.
                var ids = Meta.GetId(item.Id);
                var migrated = GetMigrationDefinition<T, T>(ids[0], ids.Length > 1 ? ids[1] : null, sessionContext, outerConnection);
                if (migrated == null)
                {
                    // A null definition means this item is not carried over, and nothing is
                    // written for it.
                    continue;
                }

                if (Meta.Readonly.Get<T>(migrated.Id, sessionContext, outerConnection) == null)
                {
                    Meta.Writable.Insert(migrated, sessionContext, outerConnection);
                }
                else
                {
                    Meta.Writable.Update(migrated, sessionContext, outerConnection);
                }
            }
        }

        /// <summary>
        /// Membership is decided by runtime type. Searches compare ObjectId rather than TableRef,
        /// and an unrecognised type or null falls to the default and returns false.
        /// </summary>
        private bool IsOfFromTable(object meta)
        {
            switch (meta)
            {
                case RuleMetaData rule:
                    return rule.TableRef == _fromTableRef;
                case RuleOverrideMetaData ruleOverride:
                    return ruleOverride.TableRef == _fromTableRef;
                case QuickActionMetaData quickAction:
                    return quickAction.TableRef == _fromTableRef;
                case SearchMetaData search:
                    return search.ObjectId == _fromTableRef;
                case ValidationListDefinition validationList:
                    return validationList.TableRef == _fromTableRef;
                default:
                    return false;
            }
        }

        private void InsertOrUpdateBusinessRuleMetaData(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // The target table must exist; a null result throws NullReferenceException on
            // TableName before any rule is processed.
            var toTableName = Meta.Readonly.Get<ITableMetaData>(_toTableRef, sessionContext, outerConnection).TableName;
            foreach (var rule in BusinessRule.GetUserBusinessRules(sessionContext, _fromTableRef, outerConnection))
            {
                // The migration works on rule.Clone(), not on the enumerated rule object, and the
                // result is then found by name under the target table.
                var migrated = MigrateBusinessRuleDefToNewBusinessObjectType((BusinessRuleDef)rule.Clone(), _toTableRef);
                if (BusinessRule.FindBusinessRule(outerConnection, sessionContext, _toTableRef, migrated.Name, toTableName) == null)
                {
                    BusinessRule.InsertUserBusinessRule(sessionContext, migrated, outerConnection);
                }
                else
                {
                    BusinessRule.UpdateUserBusinessRule(sessionContext, migrated, outerConnection);
                }
            }
        }

        /// <summary>
        /// The rule is fetched by _toTableRef, so anything is found only if a rule is already
        /// stored under that id.
        /// </summary>
        private void UpdateRuleReferences(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            var rule = Meta.Writable.Get<RuleMetaData>(_toTableRef, sessionContext, outerConnection);
            if (rule != null && UpdateExpressionsFieldRefs(rule.ReadOnlyExpressions, rule.RequiredExpressions))
            {
                rule.LastModified = DateTime.UtcNow;
                Meta.Writable.Update(rule, sessionContext, outerConnection);
            }

            // Ids come from the read-only store, and each override is then loaded from the
            // writable store, so the instance changed and saved is the writable one.
            var overrides = Meta.Readonly.GetAll<RuleOverrideMetaData>(sessionContext, outerConnection)
                .Where(o => o.TableRef == _toTableRef)
                .Select(o => o.Id)
                .ToList();
            foreach (var id in overrides)
            {
                var ruleOverride = Meta.Writable.Get<RuleOverrideMetaData>(id, sessionContext, outerConnection);
                if (ruleOverride != null && UpdateExpressionsFieldRefs(ruleOverride.ReadOnly, ruleOverride.Required))
                {
                    ruleOverride.LastModified = DateTime.UtcNow;
                    Meta.Writable.Update(ruleOverride, sessionContext, outerConnection);
                }
            }
        }

        /// <summary>
        /// Returns true if any expression in any non-null set changed. Null expressions and those
        /// without FieldRefs are skipped. isMigrated is only set after the call, so the remaining
        /// expressions are still updated once one has changed.
        /// </summary>
        private bool UpdateExpressionsFieldRefs(params Dictionary<string, ExpressionMetaData>[] expressionSets)
        {
            var isMigrated = false;
            foreach (var expression in expressionSets.Where(s => s != null).SelectMany(s => s.Values))
            {
                if (expression?.FieldRefs != null && UpdateExpressionFieldRefs(expression))
                {
                    isMigrated = true;
                }
            }
            return isMigrated;
        }

        private void UpdateQuickActionReferences(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            var ids = Meta.Readonly.GetAll<QuickActionMetaData>(sessionContext, outerConnection)
                .Where(q => q.TableRef == _toTableRef)
                .Select(q => q.Id)
                .ToList();
            foreach (var id in ids)
            {
                var quickAction = Meta.Writable.Get<QuickActionMetaData>(id, sessionContext, outerConnection);
                if (quickAction != null && MigrateQuickAction(quickAction))
                {
                    quickAction.LastModified = DateTime.UtcNow;
                    Meta.Writable.Update(quickAction, sessionContext, outerConnection);
                }
            }
        }

        /// <summary>
        /// Runs UpdateQuickActionReferencesImplementation, which also returns an expression list
        /// through its out parameter, then updates each non-null expression in a ToList snapshot.
        /// Returns true if either step reported a change.
        /// </summary>
        private bool MigrateQuickAction(QuickActionMetaData quickAction)
        {
            var isMigrated = UpdateQuickActionReferencesImplementation(quickAction, out var expressions);
            if (expressions != null)
            {
                foreach (var expression in expressions.Where(e => e != null).ToList())
                {
                    if (UpdateExpressionFieldRefs(expression))
                    {
                        isMigrated = true;
                    }
                }
            }
            return isMigrated;
        }

        /// <summary>
        /// Both the condition and the action definition are processed even if the first one
        /// changed. The rule is saved only when either changed, and no LastModified is set on this
        /// path.
        /// </summary>
        private void UpdateBusinessRuleReferences(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            foreach (var rule in BusinessRule.GetUserBusinessRules(sessionContext, _toTableRef, outerConnection))
            {
                var isMigrated = false;
                if (rule.ConditionalExpression?.FieldRefs != null && UpdateExpressionFieldRefs(rule.ConditionalExpression))
                {
                    isMigrated = true;
                }
                if (rule.ActionDefinition != null && MigrateQuickAction(rule.ActionDefinition))
                {
                    isMigrated = true;
                }
                if (isMigrated)
                {
                    BusinessRule.UpdateUserBusinessRule(sessionContext, rule, outerConnection);
                }
            }
        }

        private void UpdateSearchReferences(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // A search qualifies if it belongs to the target table or if any condition's ObjectId
            // starts with the source ref, so searches on other tables that point at the source are
            // also caught.
            var ids = Meta.Readonly.GetAll<SearchMetaData>(sessionContext, outerConnection)
                .Where(s => s.ObjectId == _toTableRef || (s.SearchConditions != null && s.SearchConditions.Any(c => c.ObjectId != null && c.ObjectId.StartsWith(_fromTableRef))))
                .Select(s => s.Id)
                .ToList();
            foreach (var id in ids)
            {
                var search = Meta.Writable.Get<SearchMetaData>(id, sessionContext, outerConnection);
                if (search?.SearchConditions == null)
                {
                    continue;
                }

                var isMigrated = false;
                foreach (var condition in search.SearchConditions.Where(c => c.ObjectId != null && c.ObjectId.StartsWith(_fromTableRef)))
                {
                    // Replace rewrites every occurrence, not just the prefix: with source "Old"
                    // and target "New", "OldOld" becomes "NewNew".
                    condition.ObjectId = condition.ObjectId.Replace(_fromTableRef, _toTableRef);
                    if (condition.ObjectDisplay != null)
                    {
                        condition.ObjectDisplay = condition.ObjectDisplay.Replace(_fromTableRef, _toTableRef);
                    }
                    isMigrated = true;
                }
                // A search selected only because it belongs to the target table, with no condition
                // starting with the source ref, is loaded but not saved.
                if (isMigrated)
                {
                    search.LastModified = DateTime.UtcNow;
                    Meta.Writable.Update(search, sessionContext, outerConnection);
                }
            }
        }

        private void UpdateValidationListReferences(ISessionContext sessionContext, IConnection connection)
        {
            // Unlike searches, query items must equal the source ref exactly; a prefix match does
            // not qualify.
            var ids = Meta.Readonly.GetAll<ValidationListDefinition>(sessionContext, connection)
                .Where(v => v.Query != null && v.Query.Any(c => c.ObjectId == _fromTableRef))
                .Select(v => v.Id)
                .ToList();
            foreach (var id in ids)
            {
                var validationList = Meta.Writable.Get<ValidationListDefinition>(id, sessionContext, connection);
                if (validationList?.Query == null)
                {
                    continue;
                }

                validationList.Query.Where(c => c.ObjectId == _fromTableRef).ToList().ForEach(c => c.ObjectId = _toTableRef);
                // The list is saved with a fresh LastModified without checking whether any item
                // was changed.
                validationList.LastModified = DateTime.UtcNow;
                Meta.Writable.Update(validationList, sessionContext, connection);
            }
        }

        /// <summary>
        /// Only tables outside the source table's AllTableRefs set are touched. A link to any ref
        /// in that set is collapsed onto the single _toTableRef. Audit entries are matched by
        /// substring on _fromTableRef alone.
        /// </summary>
        private void UpdateLinkFieldAndAuditReferences(ISessionContext sessionContext, IConnection connection)
        {
            var fromTableRefs = Meta.Readonly.Get<ITableMetaData>(_fromTableRef, sessionContext, connection).AllTableRefs().ToList();
            var tableRefs = Meta.Readonly.GetAll<ITableMetaData>(sessionContext, connection)
                .Select(t => t.TableRef)
                .Where(t => !fromTableRefs.Contains(t))
                .ToList();
            foreach (var tableRef in tableRefs)
            {
                var table = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext, connection);
                if (table == null)
                {
                    continue;
                }

                var isMigrated = false;
                if (table.Fields != null)
                {
                    foreach (var field in table.Fields.Values.Where(f => f.Link != null && f.Link.LinkTableRef != null && fromTableRefs.Contains(f.Link.LinkTableRef)))
                    {
                        field.Link.LinkTableRef = _toTableRef;
                        isMigrated = true;
                    }
                }
                if (table.AuditedFieldsAndRelationships != null)
                {
                    for (var i = 0; i < table.AuditedFieldsAndRelationships.Count; i++)
                    {
                        var audited = table.AuditedFieldsAndRelationships[i];
                        if (audited != null && audited.Contains(_fromTableRef))
                        {
                            table.AuditedFieldsAndRelationships[i] = audited.Replace(_fromTableRef, _toTableRef);
                            isMigrated = true;
                        }
                    }
                }
                if (isMigrated)
                {
                    Meta.Writable.Update(table, sessionContext, connection);
                }
            }
        }

        /// <summary>
        /// A relationship is dropped when its key or its Tag is in _deprecatedRels; a null
        /// _deprecatedRels drops nothing.
        /// </summary>
        private void UpdateRelationshipReferences(ISessionContext sessionContext, IConnection connection)
        {
            var deprecatedRels = new HashSet<string>(_deprecatedRels ?? Enumerable.Empty<string>());
            var fromTableRefs = Meta.Readonly.Get<ITableMetaData>(_fromTableRef, sessionContext, connection).AllTableRefs().ToList();
            var tableRefs = Meta.Readonly.GetAll<ITableMetaData>(sessionContext, connection)
                .Where(t => !fromTableRefs.Contains(t.TableRef) && t.Relationships.Keys.Any(k => fromTableRefs.Contains(k.TableRefFromRelationshipKey())))
                .Select(t => t.TableRef)
                .ToList();
            foreach (var tableRef in tableRefs)
            {
                var table = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext, connection);
                if (table?.Relationships == null)
                {
                    continue;
                }

                // The keys are taken into a list first because the loop removes and adds entries
                // while going through them.
                foreach (var key in table.Relationships.Keys.Where(k => fromTableRefs.Contains(k.TableRefFromRelationshipKey())).ToList())
                {
                    var relationship = table.Relationships[key];
                    // Each matching key is removed; it comes back under a new key only if it is
                    // not deprecated.
                    table.Relationships.Remove(key);
                    if (deprecatedRels.Contains(key) || (relationship != null && deprecatedRels.Contains(relationship.Tag)))
                    {
                        continue;
                    }

                    // The leading table-ref part is swapped for _toTableRef: if
                    // TableRefFromRelationshipKey gives "Old" for "OldRel" and the target is
                    // "New", the key becomes "NewRel". If that key already exists, the existing
                    // entry is kept and the moved one is dropped.
                    var newKey = _toTableRef + key.Substring(key.TableRefFromRelationshipKey().Length);
                    if (!table.Relationships.ContainsKey(newKey))
                    {
                        table.Relationships.Add(newKey, relationship);
                    }
                }
                // Each selected table is saved, even if every matching relationship was dropped.
                Meta.Writable.Update(table, sessionContext, connection);
            }

            CleanRel2Table(sessionContext, connection);
        }

        /// <summary>
        /// Each migrated result gets a fresh id and is inserted as a new item; these methods
        /// neither update nor delete the originals. Layouts and grids below follow the same
        /// pattern.
        /// </summary>
        private void UpdateFormReferences(ISessionContext sessionContext, IConnection connection)
        {
            var fromTableMeta = Meta.Readonly.Get<ITableMetaData>(_fromTableRef, sessionContext, connection);
            var fromTableRefs = fromTableMeta.AllTableRefs().ToList();
            foreach (var form in Meta.Readonly.GetAll<FormMetaData>(sessionContext, connection).Where(f => fromTableRefs.Contains(f.TableRef)).ToList())
            {
                var newForm = MigrateFormMetaDataToNewBusinessObjectType(form, _toTableRef, fromTableMeta);
                newForm.Id = NewMetadataId();
                Meta.Writable.Insert(newForm, sessionContext, connection);
            }
        }

        private void UpdateLayoutReferences(ISessionContext sessionContext, IConnection connection)
        {
            var fromTableMeta = Meta.Readonly.Get<ITableMetaData>(_fromTableRef, sessionContext, connection);
            var fromTableRefs = fromTableMeta.AllTableRefs().ToList();
            foreach (var layout in Meta.Readonly.GetAll<LayoutMetaData>(sessionContext, connection).Where(l => fromTableRefs.Contains(l.TableRef)).ToList())
            {
                var newLayout = MigrateLayoutMetaDataToNewBusinessObjectType(layout, _toTableRef, fromTableMeta);
                newLayout.Id = NewMetadataId();
                Meta.Writable.Insert(newLayout, sessionContext, connection);
            }
        }

        private void UpdateGridReferences(ISessionContext sessionContext, IConnection connection)
        {
            var fromTableMeta = Meta.Readonly.Get<ITableMetaData>(_fromTableRef, sessionContext, connection);
            var fromTableRefs = fromTableMeta.AllTableRefs().ToList();
            foreach (var grid in Meta.Readonly.GetAll<GridMetaData>(sessionContext, connection).Where(g => fromTableRefs.Contains(g.TableRef)).ToList())
            {
                var newGrid = MigrateGridMetaDataToNewBusinessObjectType(grid, _toTableRef, fromTableMeta);
                newGrid.Id = NewMetadataId();
                Meta.Writable.Insert(newGrid, sessionContext, connection);
            }
        }

        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, upper-cased here.
        /// </summary>
        private static string NewMetadataId()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }
}
