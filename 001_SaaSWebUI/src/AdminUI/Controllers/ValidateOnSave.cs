/*
 * Checks whether fields, relationships or records about to be removed are still referenced
 * elsewhere, and adds each finding to the shared SyncResult as an error or warning.
 * CheckReferencesInRelatedTables finds the tables a metadata change affects, then runs one check
 * per area: relationships, calculated fields, rules, business rules, quick actions, roles, rule
 * overrides, object search, object matching, link fields and more. It then repeats those checks on
 * tables that reach the changed table through a dotted relationship key, using bracketed
 * "[Table#.tag]Field" forms of the removed names. CheckDeletedObjectRefs, CheckCriticalLogins and
 * CheckCriticalLocations look at records being deleted; the first queries related tables and
 * follows dependent relationships recursively. The expression helpers at the end read the mutable
 * fields _table and _emptyInternalRefSub, so callers set those before each check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DataLayer;
using DataLayer.CompositeObjects;
using static DataLayer.DbMaintenance.DBMaintain;
using static DataLayer.QuerySyntax;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.BusinessRules;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;
using SaaS.WebUI.localization.src;
using SaaS.WebUI.RuleDesigner.src;
using SaaS.WebUI.Search;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class ValidateOnSave
    {
        /// <summary>
        /// Matches a link-field reference such as "[link:Owner]FullName": group 1 is the link field
        /// on the current table ("Owner") and group 2 is the field on the linked object
        /// ("FullName"). Only word characters are accepted on either side.
        /// </summary>
        private static readonly Regex reLinkField = new Regex(@"^\[link:(\w+)\](\w+)$");
        /// <summary>
        /// Matches a related-object reference such as "[Person#Employee.Mgr]Phone": group 1 is the
        /// table ref with its hash ("Person#"), group 2 the optional subtype ("Employee"), and
        /// group 3 the field ("Phone"). The relationship tag after the dot is matched but not
        /// captured.
        /// </summary>
        private static readonly Regex reRelatedField = new Regex(@"^\[(\w+#)(\w*)\.\w*\](\w+)$");
        /// <summary>
        /// Same shape as reRelatedField, but the relationship tag is also captured. For
        /// "[Person#.Addr]Phone", group 1 is "Person#", group 2 is "", group 3 is "Addr" and group
        /// 4 is "Phone". RelReference and GetReadableFieldName depend on these group numbers.
        /// </summary>
        private static readonly Regex reRelatedField2 = new Regex(@"^\[(\w+#)(\w*)\.(\w*)\](\w+)$");
        /// <summary>
        /// Matches a bare table ref such as "Person#Employee", capturing "Person#" (hash included)
        /// and the subtype, which may be empty.
        /// </summary>
        private static readonly Regex reTable = new Regex(@"^(\w+#)(\w*)$");
        /// <summary>
        /// Like reTable but leaves the hash out of group 1, so "Person#Employee" gives "Person" and
        /// "Employee".
        /// </summary>
        private static readonly Regex reTableToDisplay = new Regex(@"^(\w+)#(\w*)$");
        /// <summary>
        /// Matches a relationship key "Table#Sub.tag" and captures the "Table#Sub" part before the
        /// dot.
        /// </summary>
        private static readonly Regex reRelationship = new Regex(@"^(\w+#\w*)\.\w*$");
        /// <summary>
        /// Session used for every metadata lookup, rule lookup and localization call.
        /// </summary>
        private readonly ISessionContext _context;
        /// <summary>
        /// Connection used by the record queries and passed to some metadata lookups; the caller
        /// supplies it.
        /// </summary>
        private readonly IConnection _connection;

        /// <summary>
        /// Collector for every error and warning produced; it comes from the caller, which reads
        /// the outcome once the checks have run.
        /// </summary>
        private SyncResult _result;

        /// <summary>
        /// Localized labels, computed once in the constructor and used as the leading words of the
        /// standard messages, e.g. "Field 'X' is used in ...".
        /// </summary>
        private string _fieldStr;
        private string _relStr;
        private string _boStr;
        /// <summary>
        /// Table whose fields LinkFieldRefToRelationshipRef resolves link references against.
        /// CheckReferencesInRelatedTables reassigns it before each batch of checks, so
        /// FieldReference reads whichever table is current.
        /// </summary>
        private ITableMetaData _table;
        /// <summary>
        /// Stands in for an empty relationship tag when RelReference builds a relationship key. It
        /// is reset to "" for the direct pass and set to the related table's ref during the
        /// recursive pass.
        /// </summary>
        private string _emptyInternalRefSub;

        public ValidateOnSave(ISessionContext ctx, IConnection conn, SyncResult rslt)
        {
            // The constructor only stores its dependencies and localizes labels; no checks run
            // until one of the public methods is called.
            _context = ctx;
            _connection = conn;
            _result = rslt;
            _fieldStr = S._S("Field");
            _relStr = S._S("Relationship");
            _boStr = S._S("business object");

        }

        public void CheckReferencesInRelatedTables(ITableMetaData tableMeta, HashSet<string> removedFields, Dictionary<string, string> removedRelationships)
        {
            // Reset before each run, so a substitution left over from an earlier call's recursive
            // pass does not affect the direct checks.
            _emptyInternalRefSub = "";

            // Any exception from the metadata or rule lookups below ends the run and becomes a
            // single error at the catch. Errors already added by earlier checks stay in _result.
            try
            {
                // get all the tables that are active, i.e. ones that users can add objects to (all
                // subtypes, or the composite views built on a contract)
                var tables = tableMeta.ObjectType switch
                {
                    ObjectType.Object => new List<ITableMetaData>(MetadataUtils.FindTableSubtypeInstances(tableMeta.TableRef, _context)) { tableMeta },
                    ObjectType.Contract => CompositeContractController
                        .GetCompositeContractMappings(_context, null)
                        .Where(m => m.ContractTableRef == tableMeta.TableRef)
                        .Select(m => Meta.Readonly.Get<ITableMetaData>(m.CompositeViewRef, _context, _connection))
                        .ToList(),
                    _ => new List<ITableMetaData>() { tableMeta }
                };

                // if this field is removed, check all relationships from other objects that point
                // to this object, to see if they link via the removed fields
                foreach (var t in tables)
                {
                    // Must be set before the checks, because FieldReference resolves "[link:...]"
                    // references through LinkFieldRefToRelationshipRef, which reads _table rather
                    // than its argument.
                    _table = t;

                    HashSet<string> calcRemovedFlds;
                    // A composite view exposes source fields under its own names, so a removed
                    // source field has to be renamed before the view's metadata is searched.
                    if (t.ObjectType == ObjectType.Composite)
                    {
                        // for composite views, removed source fields are mapped to the view's own field names
                        var sourceFieldMap = t.Fields
                            .Values
                            .Where(f => f.SourceTableRef == tableMeta.TableRef && removedFields.Contains(f.SourceFieldName))
                            .ToDictionary(f => f.SourceFieldName, f => f.FieldName);
                        // Keeps removed names that have no mapping in the view and swaps mapped
                        // ones for the view's field names. Example: removed {A, B}, with the view
                        // mapping source A to VA, gives {B, VA}. If two view fields map the same
                        // source field, ToDictionary throws and the outer catch reports it.
                        calcRemovedFlds = new HashSet<string>(removedFields.Except(sourceFieldMap.Keys).Union(sourceFieldMap.Values));
                    }
                    else
                    {
                        // The caller's set is used directly for non-composite tables, so the
                        // checks below see that very instance.
                        calcRemovedFlds = removedFields;
                    }

                    // Checks that only look at fields are skipped when nothing is removed for this
                    // table. The checks after this block still run, because removed relationships
                    // alone can leave references behind.
                    if (calcRemovedFlds.Count > 0)
                    {
                        CheckFieldRefsInRelationships(t, calcRemovedFlds, removedRelationships);
                        CheckFieldRefsInValidationLists(t, calcRemovedFlds);
                        CheckFieldRefsInObjectSearch(t, calcRemovedFlds);
                        CheckFieldRefsInObjectMatching(t, calcRemovedFlds);
                    }

                    // Runs outside the field guard: a link field can break when only its
                    // relationship is removed.
                    CheckRelRefsInLinkFields(t, calcRemovedFlds, removedRelationships);

                    // Each of these checks takes both the removed fields and the removed
                    // relationships, and each adds its own messages to _result.
                    CheckFieldAndRelRefsInCalculatedFields(t, calcRemovedFlds, removedRelationships);
                    CheckFieldAndRelRefsInRules(t, calcRemovedFlds, removedRelationships);
                    CheckFieldAndRelRefsInBusinessRules(t, calcRemovedFlds, removedRelationships);
                    // No child table or child field set is passed in the direct pass; those are
                    // used only when the table is checked as a related object below.
                    CheckFieldAndRelRefsInQuickActions(t, null, calcRemovedFlds, null, removedRelationships);
                    CheckFieldAndRelRefsInRoles(t, calcRemovedFlds, removedRelationships);
                    // The last argument is the prefix for saved-search references. Here it is the
                    // table's own ref; in the recursive pass it is the relationship path.
                    CheckFieldAndRelRefsInSavedSearches(t, calcRemovedFlds, removedRelationships, t.TableRef);
                    CheckFieldAndRelRefsInRuleOverrides(t, calcRemovedFlds, removedRelationships);
                    CheckFieldAndRelRefsInForms(t, calcRemovedFlds, removedRelationships);
                    CheckFieldAndRelRefsInGrids(t, calcRemovedFlds, removedRelationships);
                    CheckFieldAndRelationshipRefsInLayouts(t, null, calcRemovedFlds, null, removedRelationships);

                    // check for the removed objects appearing as relationships via other objects ...
                    // note that only the recursive relationships need be checked, the only
                    // relationships that matter from other objects are ones of the form<otherobject>.<otherobject.rel>
                    foreach (var key in t.Relationships.Keys.Where(k => k.Contains('.')))
                    {
                        // A key such as "Incident#.OwnerLink" splits into the other table ref and
                        // the relationship tag. Only the first two segments are used.
                        var map = key.Split('.');
                        var otherTblRef = map[0];
                        // Builds the relationship path the other table uses to reach this one. For
                        // t "Employee#" and the key above, rel is "Employee#.OwnerLink".
                        var rel = t.TableRef + '.' + map[1];
                        var recursiveRemovedFields = new HashSet<string>();
                        foreach (var f in calcRemovedFlds)
                        {
                            // Each removed field is rewritten into the form the other table's
                            // expressions use. For example, "Phone" becomes
                            // "[Employee#.OwnerLink]Phone".
                            recursiveRemovedFields.Add(string.Format("[{0}]{1}", rel, f));
                        }

                        // any subtypes of the other object also qualify; e.g. if we're trying to
                        // remove a field on Base that still appears in Intermediate relationship condition, we
                        // NEED to list that as a possibility too
                        var allTbls = new List<ITableMetaDataBrief>();
                        // Removed relationships are re-keyed onto the changed table's ref so they
                        // match the "[Table#.tag]" keys that RelReference builds from the other
                        // table's expressions.
                        var removedRels = new Dictionary<string, string>();
                        foreach (var removedKey in removedRelationships.Keys)
                        {
                            // Splits at the last dot. For "Incident#.Owner", seg0 is "Incident#"
                            // and seg1 is "Owner". For a key with no dot, pos is -1 and both
                            // segments are the whole key.
                            var pos = removedKey.LastIndexOf(".");
                            var seg0 = pos >= 0 ? removedKey.Substring(0, pos) : removedKey;
                            var seg1 = pos < removedKey.Length ? removedKey.Substring(pos + 1) : "";
                            // seg1 is empty only when the key ends with a dot. In that case the
                            // part before the dot is used as the tag, so "Owner." becomes "Owner".
                            if (seg1 == "")
                            {
                                seg1 = seg0; // this is a relationship withot the otherTbl prefix
                            }
                            // Example: with tableMeta "Employee#" and key "Incident#.Owner", the
                            // new key is "Employee#.Owner" and its value is still the display name
                            // from the original entry.
                            var newKey = string.Format("{0}.{1}", tableMeta.TableRef, seg1);
                            // Several removed keys can collapse to the same new key; the first one
                            // seen keeps its display name and later ones are dropped.
                            if (!removedRels.ContainsKey(newKey))
                            {
                                removedRels.Add(newKey, removedRelationships[removedKey]);
                            }
                        }

                        {
                            {
                                // The other table comes first, then its subtypes. A subtype can
                                // still reference the removed field through a relationship
                                // condition it inherited.
                                allTbls.Add(Meta.Readonly.Get<ITableMetaDataBrief>(otherTblRef, _context, null));
                                allTbls.AddRange(MetadataUtils.FindTableSubtypes(otherTblRef, _context, null));

                                foreach (var otherTbl in allTbls)
                                {
                                    // Full metadata is loaded for each entry because the checks
                                    // need fields, relationships and rules. Assigning it to _table
                                    // lets link references resolve against the table being
                                    // inspected.
                                    _table = Meta.Readonly.Get<ITableMetaData>(otherTbl.TableRef, _context);
                                    // While this table is inspected, an empty relationship tag in
                                    // a "[Table#.]" reference is replaced by this table's ref when
                                    // RelReference builds its key.
                                    _emptyInternalRefSub = _table.TableRef;
                                    CheckFieldRefsInRelationships(_table, recursiveRemovedFields, removedRels);
                                    CheckFieldAndRelRefsInCalculatedFields(_table, recursiveRemovedFields, removedRels);
                                    CheckFieldAndRelRefsInRules(_table, recursiveRemovedFields, removedRels);
                                    CheckFieldAndRelRefsInBusinessRules(_table, recursiveRemovedFields, removedRels);
                                    // The quick-action check also receives the changed table and
                                    // its plain removed fields, so insert-child actions that
                                    // target that table can have their field values checked
                                    // directly.
                                    CheckFieldAndRelRefsInQuickActions(_table, t, recursiveRemovedFields, calcRemovedFlds, removedRels);
                                    CheckFieldAndRelRefsInRoles(_table, recursiveRemovedFields, removedRels);
                                    // Saved searches take the plain removed field names, with the
                                    // relationship path as prefix, rather than the bracketed
                                    // forms.
                                    CheckFieldAndRelRefsInSavedSearches(_table, calcRemovedFlds, removedRels, rel);
                                    CheckFieldAndRelRefsInRuleOverrides(_table, recursiveRemovedFields, removedRels);
                                    CheckFieldAndRelRefsInForms(_table, recursiveRemovedFields, removedRels);
                                    CheckFieldAndRelRefsInGrids(_table, recursiveRemovedFields, removedRels);
                                    // Layouts, like quick actions, get both the bracketed names
                                    // for this table and the plain names for the changed child
                                    // table.
                                    CheckFieldAndRelationshipRefsInLayouts(_table, t, recursiveRemovedFields, calcRemovedFlds, removedRels);
                                    // Passing null for the fields means no link field is skipped,
                                    // so every link field is tested against the re-keyed
                                    // relationships.
                                    CheckRelRefsInLinkFields(_table, null, removedRels);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // The whole exception text, stack trace included, goes into the result as one
                // error.
                _result.AddError(e.ToString());
            }
        }

        /// <summary>
        /// Check if items being deleted are still referenced in owner/owned relationship.
        /// The reference check only centers on owner/owned relationship.
        /// Other table's reference on this table already handled by CheckReferencesInRelatedTables.
        /// </summary>
        /// <param name="data"></param>
        public void CheckDeletedObjectRefs(Dictionary<string, SaveDataItem> data)
        {
            // Nothing to check for an empty delete set. This early return also keeps First() below
            // from throwing.
            if (data.Count == 0)
            {
                return;
            }

            // try to find out the table being deleted
            var tableMeta = Meta.Readonly.Get<TableMetaData>(data.Values.First().objectType, _context);

            // for groups and group members, there can be different sub tables that have the same
            // parent group, so its necessary to find out the sub table of individual records in the
            // list where the check will start
            if (tableMeta.IsGroupBase())
            {
                // A group base table holds rows of several subtypes, so each deleted id is mapped
                // to its type selector value before its subtype metadata is loaded.
                var mappings = GetSubtypesForDeletedGroupItems(tableMeta, data.Keys);
                // Every key must have a row in the group table; otherwise the mappings indexer
                // throws KeyNotFoundException, which this method does not catch.
                foreach (var key in data.Keys)
                {
                    // The subtype ref is the group ref followed by the selector value, e.g.
                    // "Profile#" plus "Employee" gives "Profile#Employee".
                    var objectType = tableMeta.TableRef + mappings[key];
                    var subtableMeta = Meta.Readonly.Get<TableMetaData>(objectType, _context);
                    var ids = new List<string>();
                    ids.Add(key);
                    // A fresh list per record means relationships visited while checking one
                    // record do not stop the same relationships being followed for the next.
                    var validatedRelationships = new List<string>();
                    CheckRecursiveRelationship(subtableMeta, ids, validatedRelationships);
                }
            }
            else
            {
                var validatedRelationships = new List<string>();
                // Every key is assumed to share the first item's object type, so the whole set is
                // checked as one batch.
                CheckRecursiveRelationship(tableMeta, data.Keys, validatedRelationships);
            }
        }

        /// <summary>
        /// Prevents deleting of Critical Logins
        /// </summary>
        /// <param name="data"></param>
        public void CheckCriticalLogins(Dictionary<string, SaveDataItem> data)
        {
            // An empty set needs no check, and the return also protects First() below.
            if (data.Count == 0)
            {
                return;
            }

            var first = data.Values.First();

            // Only the two login-bearing object types are checked; the type is taken from the
            // first item only.
            if (first.objectType != "Employee#" && first.objectType != "Profile#Employee")
            {
                return; // only valid for Logins
            }

            var tableMeta = Meta.Readonly.Get<TableMetaData>(first.objectType, _context);
            // The alias "it" matters: the primary key column is addressed as "it.<pk>" in the
            // where clause.
            var from = new Table(tableMeta.TableName, "it");
            var it_pk = "it." + tableMeta.PrimaryKeyFieldRef;


            var query = new Query
            {
                Connection = _connection,
            };
            query.AddTable(from);
            query.AddField("LoginID");
            // One query covers all deleted ids through an IN filter, instead of one lookup per id.
            query.AddWhere(r => SQLFunctions.In(r.tf[it_pk], data.Keys));
            // One error is added for each selected row whose login id the security layer reports
            // as internal. The rows are only reported here; nothing is removed from the delete
            // set.
            foreach (var dataRow in query)
            {
                // The login id is read twice, once for the test and once for the message.
                if (DataLayer.Security.SecurityAdministration.IsInternalLoginId(dataRow.tf["LoginID"].GetString()))
                {
                    _result.AddError(S._S("Cannot delete system critical login '{0}'", dataRow.tf["LoginID"].GetString()));
                }
            }
        }


        /// <summary>
        /// Prevents deleting of Critical Locations
        /// </summary>
        /// <param name="data"></param>
        public void CheckCriticalLocations(Dictionary<string, SaveDataItem> data)
        {
            // Default Location
            const string defaultlocationprimarykey = "7160555EEB234EEEB774827F541D700C";

            // An empty set needs no check, and the return protects First() below.
            if (data.Count == 0)
            {
                return;
            }

            var first = data.Values.First();

            // Only location deletes are checked, judged by the first item's object type.
            if (first.objectType != "Location#")
            {
                return; // only valid for Locations
            }

            // The delete fails if its keys include the fixed default location key; other locations
            // pass without comment.
            if (data.Keys.Any(k => k == defaultlocationprimarykey))
            {
                _result.AddError(S._S("Cannot delete system critical default location"));
            }
        }

        /// <summary>
        /// Finds records in related tables that point at the given ids and reports each link. It
        /// also follows dependent, regular-direction relationships down to the related records, so
        /// owned records of owned records get checked too. The caller's list of designer names
        /// records which relationships have been followed, which stops cycles in the relationship
        /// graph from looping forever.
        /// </summary>
        private void CheckRecursiveRelationship(TableMetaData tableMeta, IEnumerable<string> ids, List<string> recursiveRelationship)
        {
            // Copied into a new dictionary so that the group and contract relationships added
            // below do not change the cached metadata.
            var relList = tableMeta.Relationships.ToDictionary(rel => rel.Key, rel => rel.Value);

            // if this table is under group, use group relationship to check if an item is owned by another item
            if (tableMeta.IsGroupMember())
            {
                // Relationships declared on the group table also apply to members. A key the
                // member already has keeps the member's version.
                var parentTableMeta = Meta.Readonly.Get<TableMetaData>(tableMeta.GetGroupTableRef(), _context);
                foreach (var rel in parentTableMeta.Relationships.Where(rel => !relList.ContainsKey(rel.Key)))
                {
                    relList.Add(rel.Key, rel.Value);
                }
            }

            // if this is a composite view
            if (tableMeta.ObjectType == ObjectType.Composite)
            {
                // A composite view also takes the relationships of every contract it implements,
                // and again its own keys win.
                foreach (var contractRef in tableMeta.CompositeContracts)
                {
                    var contract = Meta.Readonly.Get<TableMetaData>(contractRef, _context);
                    foreach (var rel in contract.Relationships.Where(rel => !relList.ContainsKey(rel.Key)))
                    {
                        relList.Add(rel.Key, rel.Value);
                    }
                }
            }

            foreach (var rel in relList)
            {
                // Only dotted keys ("Other#.tag") point at another table; undotted keys are
                // skipped.
                if (!rel.Key.Contains('.'))
                {
                    continue;
                }

                var otherTblRef = rel.Key.Split('.')[0];

                // skip audit trail
                if (otherTblRef.StartsWith("Audit_"))
                {
                    // Audit trail tables record history rather than ownership, so references from
                    // them are ignored.
                    continue;
                }

                var otherTableMeta = Meta.Readonly.Get<TableMetaData>(otherTblRef, _context);

                // Stays empty when no query branch applies, so such a relationship produces no
                // messages and no recursion.
                IList<string> refIds = new List<string>();
                // match a foreign key with the source table
                if (rel.Value.HereCardinality == RelationshipCardinality.One && rel.Value.ForeignKey != null)
                {
                    // The "one" side with a foreign key: the key sits on this table and points at
                    // the related row.
                    refIds = CheckSingleReferences(tableMeta, otherTableMeta, rel.Value, ids);
                }
                // match a foreign key with the related table
                else if (rel.Value.HereCardinality == RelationshipCardinality.Zero && rel.Value.ForeignKey != null)
                {
                    // The "zero" side with a foreign key: the key sits on the related table,
                    // marked with an "(other)" prefix.
                    refIds = CheckForeignKeyReferences(tableMeta, otherTableMeta, rel.Value, ids);
                }
                else if (rel.Value.Implementation == RelationshipImplementation.LinkTable)
                {
                    // Relationships built on a link table are checked through
                    // CheckLinkTableReferences.
                    refIds = CheckLinkTableReferences(tableMeta, otherTableMeta, rel.Value, ids);
                }

                // find 'owned/owner' relationship only
                if (rel.Value.Binding == RelationshipBinding.Dependent && rel.Value.Direction == RelationshipDirection.Regular)
                {
                    // Recursion happens only when some related rows were found and this
                    // relationship has not been followed yet. The name is added before recursing,
                    // so a cycle back to it stops.
                    if (refIds.Count > 0 && !recursiveRelationship.Contains(rel.Value.DesignerName))
                    {
                        recursiveRelationship.Add(rel.Value.DesignerName);
                        // don't check if we have huge id numbers
                        if (refIds.Count < 2000)
                        {
                            // With 2000 or more related ids the recursion is skipped, which keeps
                            // the next IN filter from growing without bound. The messages for this
                            // level have already been added.
                            CheckRecursiveRelationship(otherTableMeta, refIds, recursiveRelationship);
                        }
                    }
                }
            }
        }

        private IList<string> CheckForeignKeyReferences(TableMetaData tableMeta, TableMetaData relTableMeta, RelationshipMetaData rel, IEnumerable<string> ids)
        {
            var result = new List<string>();
            // For this branch, the foreign key field lives on the related table and carries an
            // "(other)" prefix.
            var fk = rel.ForeignKey.FKField;
            if (fk.StartsWith("(other)"))
            {
                // Strips the seven characters of "(other)", so "(other)OwnerId" becomes "OwnerId".
                // A key without the prefix returns no ids and no messages.
                fk = fk.Substring(7);
            }
            else
            {
                return result;
            }

            // When no display field is defined, the primary key stands in for it. The flag then
            // tells GetSourceItemName to show the table name instead of a raw key.
            var sourceDisplayIsAField = true;
            var sourceDisplay = tableMeta.DisplayFieldRef;
            if (string.IsNullOrEmpty(sourceDisplay))
            {
                sourceDisplay = tableMeta.PrimaryKeyFieldRef;
                sourceDisplayIsAField = false;
            }
            // With neither a display field nor a primary key, no query can be built, so the
            // relationship is skipped.
            if (string.IsNullOrEmpty(sourceDisplay))
            {
                return result;
            }

            // The related side gets the same fallback and flag, which drives the "one or more ...
            // records" wording in GetTargetItemName.
            var relDisplayIsAField = true;
            var relDisplay = relTableMeta.DisplayFieldRef;
            if (string.IsNullOrEmpty(relDisplay))
            {
                relDisplay = relTableMeta.PrimaryKeyFieldRef;
                relDisplayIsAField = false;
            }
            if (string.IsNullOrEmpty(relDisplay))
            {
                return result;
            }

            // The aliases "it" for the deleted side and "rt" for the related side prefix every
            // column name below.
            var sourceTable = new Table(tableMeta.TableName, "it");
            var relTable = new Table(relTableMeta.TableName, "rt");
            sourceDisplay = "it." + sourceDisplay;
            relDisplay = "rt." + relDisplay;
            var rt_fk = "rt." + fk;
            var rt_pk = "rt." + relTableMeta.PrimaryKeyFieldRef;

            // The related table's type selector is fetched when it has one, so each row's real
            // subtype can be named in the message.
            string relTableTypeSelector = null;
            if (!string.IsNullOrEmpty(relTableMeta.TypeSelectorFieldRef))
            {
                relTableTypeSelector = "rt." + relTableMeta.TypeSelectorFieldRef;
            }

            var query = new Query
            {
                Connection = _connection,
            };
            query.AddTable(relTable);
            // An inner join on rt.fk = it.pk keeps only related rows that point at an existing
            // source record.
            query.AddJoin("rt", sourceTable, QueryJoinKind.Inner, r => r.tf[rt_fk] == r.tf["it." + tableMeta.PrimaryKeyFieldRef]);
            query.AddField(sourceDisplay);
            query.AddField(rt_fk);
            query.AddField(relDisplay);
            query.AddField(rt_pk);
            if (rt_pk != relDisplay)
            {
                query.AddField(rt_pk);
            }
            if (relTableTypeSelector != null)
            {
                query.AddField(relTableTypeSelector);
            }
            // Filtering the foreign key by the deleted ids limits the result to rows that
            // reference those records.
            query.AddWhere(r => SQLFunctions.In(r.tf[rt_fk], ids));
            foreach (var row in query)
            {
                // for group, find out the table by related record type if possible
                var relTableMetaUsed = relTableMeta;
                if (relTableTypeSelector != null)
                {
                    // The selector value names the subtype of this row. Appended to the table name
                    // after a hash, it gives the subtype ref whose display name is used.
                    var relObjectType = row.tf[relTableTypeSelector].FetchString();
                    if (!string.IsNullOrEmpty(relObjectType))
                    {
                        var objectType = relTableMeta.TableName + '#' + relObjectType;
                        relTableMetaUsed = Meta.Readonly.Get<TableMetaData>(objectType, _context);
                    }
                }

                // Display values can be null. The source then shows as the text "null", and the
                // related side falls back to its primary key.
                var sourceValue = row.tf[sourceDisplay].GetValue();
                var relValue = row.tf[relDisplay].GetValue();
                var pkValue = row.tf[rt_pk].GetValue();
                var sourceItemValue = sourceValue == null ? "null" : sourceValue.ToString();
                var relatedItemValue = relValue == null ? row.tf[rt_pk].GetValue().ToString() : relValue.ToString();

                // Trimmed values go into the readable names, e.g. "Incident 'ABC'" when a display
                // field exists and just "Incident" when it does not.
                var sourceItem = GetSourceItemName(tableMeta.DisplayName, sourceItemValue.Trim(), sourceDisplayIsAField);
                var targetItem = GetTargetItemName(relTableMetaUsed.DisplayName, relatedItemValue.Trim(), relDisplayIsAField);

                // Related primary keys are collected so CheckRecursiveRelationship can follow
                // these rows to their own owned records.
                result.Add(pkValue.ToString());

                // Stays 0 unless the required-count lookup below runs, so the "exactly one" case
                // can only come from that lookup.
                var i = 0;
                string msgFmt;
                // Independent relationships read "associated with". Dependent ones read "contains"
                // or "is contained in", depending on the direction.
                if (rel.Binding == RelationshipBinding.Independent)
                {
                    msgFmt = S._S("{0} is associated with {1}");
                    if (rel.Direction == RelationshipDirection.Regular && rel.HereRequired)
                    {
                        // The count is looked up only for regular, required, independent links,
                        // for the related record identified by its primary key.
                        i = GetRelatedObjectCount(tableMeta, relTableMetaUsed, rel, pkValue.ToString());
                    }
                }
                else
                {
                    msgFmt = rel.Direction == RelationshipDirection.Regular ? S._S("{0} contains {1}") : S._S("{0} is contained in {1}");
                }

                // When the relationship is required and GetRelatedObjectCount returned 1, this
                // message replaces the general one and is always an error.
                if (rel.HereRequired && i == 1)
                {
                    msgFmt = S._S("{0} is associated with {1} and relationship cardinality is 'exactly one'");
                    _result.AddSingleError(string.Format(msgFmt, sourceItem, targetItem));
                }
                else
                {
                    // Otherwise the relationship's HerePreventDelete flag decides: an error when
                    // set, a warning when not.
                    if (rel.HerePreventDelete)
                    {
                        _result.AddSingleError(string.Format(msgFmt, sourceItem, targetItem));
                    }
                    else
                    {
                        _result.AddSingleWarning(string.Format(msgFmt, sourceItem, targetItem));
                    }
                }
            }

            return result;
        }

        private IList<string> CheckSingleReferences(TableMetaData tableMeta, TableMetaData relTableMeta, RelationshipMetaData rel, IEnumerable<string> ids)
        {
            var result = new List<string>();
            // Here the foreign key is a column of the deleted table itself and points at the
            // related row.
            var fk = rel.ForeignKey.FKField;
            if (string.IsNullOrEmpty(fk))
            {
                return result;
            }
            // A key starting with "(" is a prefixed reference such as "(other)...", which
            // CheckForeignKeyReferences handles, so it is skipped here.
            if (fk[0] == '(')
            {
                return result;
            }

            // Same display-field fallback as in CheckForeignKeyReferences: the primary key is used
            // and the flag records that no readable field exists.
            var sourceDisplayIsAField = true;
            var sourceDisplay = tableMeta.DisplayFieldRef;
            if (string.IsNullOrEmpty(sourceDisplay))
            {
                sourceDisplay = tableMeta.PrimaryKeyFieldRef;
                sourceDisplayIsAField = false;
            }
            if (string.IsNullOrEmpty(sourceDisplay))
            {
                return result;
            }

            var relDisplayIsAField = true;
            var relDisplay = relTableMeta.DisplayFieldRef;
            if (string.IsNullOrEmpty(relDisplay))
            {
                relDisplay = relTableMeta.PrimaryKeyFieldRef;
                relDisplayIsAField = false;
            }
            if (string.IsNullOrEmpty(relDisplay))
            {
                return result;
            }

            var sourceTable = new Table(tableMeta.TableName, "it");
            var relTable = new Table(relTableMeta.TableName, "rt");
            sourceDisplay = "it." + sourceDisplay;
            relDisplay = "rt." + relDisplay;
            var it_fk = "it." + fk;
            var it_pk = "it." + tableMeta.PrimaryKeyFieldRef;
            var rt_pk = "rt." + relTableMeta.PrimaryKeyFieldRef;

            string relTableTypeSelector = null;
            if (!string.IsNullOrEmpty(relTableMeta.TypeSelectorFieldRef))
            {
                relTableTypeSelector = "rt." + relTableMeta.TypeSelectorFieldRef;
            }

            var query = new Query
            {
                Connection = _connection,
            };
            query.AddTable(relTable);
            // The join runs the other way from CheckForeignKeyReferences: the source row's foreign
            // key equals the related row's primary key.
            query.AddJoin("rt", sourceTable, QueryJoinKind.Inner, r => r.tf[it_fk] == r.tf[rt_pk]);
            query.AddField(sourceDisplay);
            query.AddField(it_fk);
            query.AddField(relDisplay);
            query.AddField(rt_pk);
            // The primary key is needed for the filter; it is added as a column only when it is
            // not already the display column.
            if (it_pk != sourceDisplay)
            {
                query.AddField(it_pk);
            }
            if (relTableTypeSelector != null)
            {
                query.AddField(relTableTypeSelector);
            }
            // Filters on the deleted records' own primary keys, since the foreign key lives on
            // them.
            query.AddWhere(r => SQLFunctions.In(r.tf[it_pk], ids));

            foreach (var row in query)
            {
                // for group, find out the table by related record type if possible
                var relTableMetaUsed = relTableMeta;
                if (relTableTypeSelector != null)
                {
                    var relObjectType = row.tf[relTableTypeSelector].FetchString();
                    if (!string.IsNullOrEmpty(relObjectType))
                    {
                        var objectType = relTableMeta.TableName + '#' + relObjectType;
                        relTableMetaUsed = Meta.Readonly.Get<TableMetaData>(objectType, _context);
                    }
                }

                var sourceValue = row.tf[sourceDisplay].GetValue();
                var relValue = row.tf[relDisplay].GetValue();
                var sourceItemValue = sourceValue == null ? "null" : sourceValue.ToString();
                var relatedItemValue = relValue == null ? row.tf[rt_pk].GetValue().ToString() : relValue.ToString();

                var sourceItem = GetSourceItemName(tableMeta.DisplayName, sourceItemValue.Trim(), sourceDisplayIsAField);
                var targetItem = GetTargetItemName(relTableMetaUsed.DisplayName, relatedItemValue.Trim(), relDisplayIsAField);
                // The related primary key is returned so the caller can recurse into the related
                // records.
                result.Add(row.tf[rt_pk].GetValue().ToString());
                string msgFmt;

                // This method has no required-count special case; only HerePreventDelete chooses
                // between error and warning.
                if (rel.Binding == RelationshipBinding.Independent)
                {
                    msgFmt = S._S("{0} is associated with {1}");
                }
                else
                {
                    msgFmt = rel.Direction == RelationshipDirection.Regular ? S._S("{0} contains {1}") : S._S("{0} is contained in {1}");
                }

                if (rel.HerePreventDelete)
                {
                    _result.AddSingleError(string.Format(msgFmt, sourceItem, targetItem));
                }
                else
                {
                    _result.AddSingleWarning(string.Format(msgFmt, sourceItem, targetItem));
                }
            }

            return result;
        }

        /// <summary>
        /// Relationships that are themselves being removed are skipped, since their conditions and
        /// keys go away with them. Every other relationship has its condition, update fields and
        /// foreign key checked against the removed names.
        /// </summary>
        private void CheckFieldRefsInRelationships(ITableMetaData cliTable, HashSet<string> rmFls, Dictionary<string, string> rmRels)
        {
            foreach (var rel in cliTable.Relationships)
            {
                if (rmRels != null && rmRels.Keys.Contains(rel.Key))
                {
                    continue;
                }
                // Null for the other table means explicit "[Table#.tag]" matches are not tried;
                // only references to this object and link references count.
                CheckRelConditionAndUpdateFields(rel.Value, ObjectReference.This, null, rmFls, rmRels, cliTable.DesignerName);
                CheckRelForeignKey(rel.Value, ObjectReference.This, null, rmFls, cliTable.DesignerName);
            }
        }

        /// <summary>
        /// Reports removed fields still listed in the table's search preview or default search
        /// field lists. Either list may be null, in which case it is skipped.
        /// </summary>
        private void CheckFieldRefsInObjectSearch(ITableMetaData tbl, HashSet<string> rmFields)
        {
            if (tbl.SearchPreviewFields != null)
            {
                foreach (var field in tbl.SearchPreviewFields)
                {
                    if (rmFields.Contains(field.FieldRef))
                    {
                        addStandardError5(_fieldStr, field.FieldRef, S._S("object search preview"), _boStr, tbl.DesignerName);
                    }
                }
            }

            if (tbl.SearchDefaultFields != null)
            {
                foreach (var field in tbl.SearchDefaultFields)
                {
                    if (rmFields.Contains(field.FieldRef))
                    {
                        addStandardError5(_fieldStr, field.FieldRef, S._S("default search fields"), _boStr, tbl.DesignerName);
                    }
                }
            }
        }

        /// <summary>
        /// A calculated rule that belongs to a removed field is skipped, because it goes away with
        /// the field. The rest are checked for references in their expressions.
        /// </summary>
        private void CheckFieldAndRelRefsInCalculatedFields(ITableMetaData cliTable, HashSet<string> rmFls, Dictionary<string, string> rmRels)
        {
            foreach (var rule in cliTable.CalculatedRules)
            {
                if (rmFls.Contains(rule.Key))
                {
                    continue;
                }

                // Each removed field is reported once per rule, because FieldsThatAffectExpression
                // returns a set.
                foreach (var fld in FieldsThatAffectExpression(rule.Value.CalculatedExpression, ObjectReference.This, null, rmFls))
                {
                    addStandardError6(_fieldStr, fld, S._S("calculated rule for field"), rule.Key, _boStr, cliTable.DesignerName);
                }

                foreach (var rel in RelsThatAffectExpression(rule.Value.CalculatedExpression, rmRels))
                {
                    addStandardError6(_relStr, rel, S._S("calculated rule for field"), rule.Key, _boStr, cliTable.DesignerName);
                }
            }
        }

        /// <summary>
        /// Checks the table's field rules (default, before save, autofill, read only, required) and
        /// its final state rule for references to removed fields and relationships. A table without
        /// rule metadata is skipped.
        /// </summary>
        private void CheckFieldAndRelRefsInRules(ITableMetaData cliTable, HashSet<string> rmFls, Dictionary<string, string> rmRels)
        {
            var rules = Meta.Readonly.Get<IRuleMetaData>(cliTable.TableRef, _context, _connection);
            if (rules == null)
            {
                return;
            }

            foreach (var rule in rules.DefaultValues)
            {
                // Default and before-save entries are cast to FieldRule to get at the field name
                // and expression; an entry of another type would throw at the cast.
                var fRuleLocal = (FieldRule) rule;
                if (rmFls.Contains(fRuleLocal.FieldName))
                {
                    continue;
                }

                CheckRuleExpression(fRuleLocal.Expression, rmFls, rmRels, S._S("default rule for field"), fRuleLocal.FieldName, cliTable.DesignerName);
            }

            foreach (var rule in rules.BeforeSaveValues)
            {
                var fRuleLocal = (FieldRule) rule;
                if (rmFls.Contains(fRuleLocal.FieldName))
                {
                    continue;
                }

                CheckRuleExpression(fRuleLocal.Expression, rmFls, rmRels, S._S("before save rule for field"), fRuleLocal.FieldName, cliTable.DesignerName);
            }

            // AutoFill rules on link fields may reference the linked object through the link's
            // relationship, so that relationship is passed along when checking the expressions
            foreach (var rule in rules.AutoFill)
            {
                // Stays null unless the autofill key is a link field, so plain fields are checked
                // without any "(other)" mapping.
                string linkRel = null;

                if (cliTable.Fields.ContainsKey(rule.Key))
                {
                    var fieldMeta = cliTable.Fields[rule.Key];

                    if (fieldMeta.Link != null)
                    {
                        // The relationship is found by the link's table and id field; its tag
                        // completes a "LinkTable.tag" key, e.g. "Employee#.OwnerRel".
                        var rel = cliTable.FindRelationshipsByForeignKey(_context, fieldMeta.Link.LinkTableRef, fieldMeta.Link.LinkIdFieldRef).FirstOrDefault();
                        linkRel = fieldMeta.Link.LinkTableRef + "." + rel.Tag;
                    }
                }

                // Autofill rules whose trigger field is removed are skipped entirely; only
                // surviving triggers have their targets and expressions checked.
                if (!rmFls.Contains(rule.Key))
                {
                    foreach (var editRule in rule.Value)
                    {
                        // check if destination field was removed
                        if (rmFls.Contains(editRule.Key))
                        {
                            // The target field being filled counts as a use, apart from anything
                            // the expression reads.
                            addStandardError6(_fieldStr, editRule.Key, S._S("editing rule for field"), rule.Key, _boStr, cliTable.DesignerName);
                        }
                        // check field expression
                        foreach (var fld in FieldsThatAffectExpression(editRule.Value.AutoFillExpression, ObjectReference.This, null, rmFls, linkRel))
                        {
                            // Passing linkRel lets "(other)Field" in the expression be read as a
                            // field of the linked object via "[LinkTable.tag]Field".
                            addStandardError6(_fieldStr, fld, S._S("editing rule for field"), rule.Key, _boStr, cliTable.DesignerName);
                        }

                        // When linkRel is a removed relationship key, any "(other)" reference in
                        // the expression reports that relationship.
                        foreach (var rel in RelsThatAffectExpression(editRule.Value.AutoFillExpression, rmRels, linkRel))
                        {
                            addStandardError6(_relStr, rel, S._S("editing rule for field"), rule.Key, _boStr, cliTable.DesignerName);
                        }
                    }
                }
            }

            foreach (var rule in rules.ReadOnlyExpressions)
            {
                // As with the other field rules, a rule owned by a removed field is not reported.
                if (rmFls.Contains(rule.Key))
                {
                    continue;
                }

                CheckRuleExpression(rule.Value, rmFls, rmRels, S._S("read only rule for field"), rule.Key, cliTable.DesignerName);
            }

            foreach (var rule in rules.RequiredExpressions)
            {
                if (rmFls.Contains(rule.Key))
                {
                    continue;
                }

                CheckRuleExpression(rule.Value, rmFls, rmRels, S._S("required rule for field"), rule.Key, cliTable.DesignerName);
            }

            // The final state rule has no owning field, so its messages name only the business
            // object.
            if (rules.FinalStateRule != null)
            {
                foreach (var fld in FieldsThatAffectExpression(rules.FinalStateRule.Expression, ObjectReference.This, null, rmFls))
                {
                    addStandardError5(_fieldStr, fld, S._S("object read only rule"), _boStr, cliTable.DesignerName);
                }

                foreach (var rel in RelsThatAffectExpression(rules.FinalStateRule.Expression, rmRels))
                {
                    addStandardError5(_relStr, rel, S._S("object read only rule"), _boStr, cliTable.DesignerName);
                }
            }
        }

        /// <summary>
        /// First checks business rules on this table. It then checks the rules of every table
        /// related to it, matching their "(other)" references, which there point back at this
        /// table, against the removed fields.
        /// </summary>
        private void CheckFieldAndRelRefsInBusinessRules(ITableMetaData cliTable, HashSet<string> rmFls, Dictionary<string, string> rmRels)
        {
            foreach (var rule in BusinessRule.GetUserBusinessRules(_context, cliTable.TableRef))
            {
                foreach (var triggerCondition in rule.TriggerConditions)
                {
                    // A trigger condition is keyed by field name, so it is compared directly
                    // instead of being parsed as an expression.
                    if (rmFls.Contains(triggerCondition.FieldName))
                    {
                        addStandardError6(_fieldStr, triggerCondition.FieldName, S._S("trigger condition of business rule"), rule.Name, _boStr, cliTable.DesignerName);
                    }
                }

                CheckActionDefinition(cliTable, rmFls, rmRels, rule, ObjectReference.This);
            }

            foreach (var rel in cliTable.Relationships)
            {
                // The related table ref is taken from the relationship key, e.g. "Incident#" from
                // "Incident#.Owner".
                var otherTableRef = rel.Key.TableRefFromRelationshipKey();
                var otherTable = Meta.Readonly.Get<ITableMetaData>(otherTableRef, _context);
                foreach (var rule in BusinessRule.GetUserBusinessRules(_context, otherTableRef))
                {

                    // ObjectReference.Other makes FieldReference count only "(other)" references,
                    // which in these rules point back at this table.
                    CheckActionDefinition(otherTable, rmFls, rmRels, rule, ObjectReference.Other);
                }
            }
        }

        /// <summary>
        /// Business rules check their action definition through the same path as quick actions.
        /// </summary>
        private void CheckActionDefinition(ITableMetaData cliTable, HashSet<string> rmFls, Dictionary<string, string> rmRels, BusinessRuleDef rule, ObjectReference objectReference)
        {
            CheckFieldAndRelRefsInAction(cliTable, rule.ActionDefinition, S._S("an expression in business rule"), rule.Name, rmFls, rmRels, objectReference);
        }

        /// <summary>
        /// Checks each quick action of the table: disabled and hidden expressions, the expressions
        /// in its action definition, update-object field values, and insert-child relationship
        /// tags. When childTable is given, it also checks the field values an insert-child action
        /// writes to that child.
        /// </summary>
        private void CheckFieldAndRelRefsInQuickActions(ITableMetaData cliTable, ITableMetaData childTable, HashSet<string> rmFls, HashSet<string> childFls, Dictionary<string, string> rmRels)
        {
            foreach (var qa in ActionController.GetQuickActionsListAll(cliTable.TableRef, _context))
            {
                // check expressions
                foreach (var fld in FieldsThatAffectExpression(qa.DisabledExpression, ObjectReference.This, null, rmFls))
                {
                    addStandardError5(_fieldStr, fld, S._S("disabled expression"), S._S("quick action"), qa.Name);
                }

                foreach (var rel in RelsThatAffectExpression(qa.DisabledExpression, rmRels))
                {
                    addStandardError5(_relStr, rel, S._S("disabled expression"), S._S("quick action"), qa.Name);
                }

                foreach (var fld in FieldsThatAffectExpression(qa.HiddenExpression, ObjectReference.This, null, rmFls))
                {
                    addStandardError5(_fieldStr, fld, S._S("hidden expression"), S._S("quick action"), qa.Name);
                }

                foreach (var rel in RelsThatAffectExpression(qa.HiddenExpression, rmRels))
                {
                    addStandardError5(_relStr, rel, S._S("hidden expression"), S._S("quick action"), qa.Name);
                }

                CheckFieldAndRelRefsInAction(cliTable, qa, S._S("an expression in quick action"), qa.Name, rmFls, rmRels, ObjectReference.This);

                // For update-object actions, only field values that have an expression are
                // checked. Their target field is then compared against the removed fields.
                if (qa is UpdateObjectActionMetaData updateObjectQa)
                {
                    // check field values
                    foreach (var fldVal in updateObjectQa.FieldValues)
                    {
                        if (string.IsNullOrEmpty(fldVal.ExpressionText))
                        {
                            continue;
                        }

                        if (rmFls.Contains(fldVal.FieldName))
                        {
                            addStandardError6(_fieldStr, fldVal.FieldName, S._S("an update object field value of quick action"), qa.Name, _boStr, cliTable.DesignerName);
                        }
                    }
                }

                // The relationship tag is compared with the removed relationships' values, the
                // display names, not their keys.
                if (qa is InsertChildObjectActionMetaData insertChildQa)
                {
                    // check rel tag
                    if (rmRels.ContainsValue(insertChildQa.RelationshipTag))
                    {
                        addStandardError6(_relStr, insertChildQa.RelationshipTag, S._S("relationship tag of quick action"), qa.Name, _boStr, cliTable.DesignerName);
                    }

                    // Child field values are checked only in the recursive pass, and only when the
                    // action inserts into the changed table; there childFls holds that table's
                    // plain removed names.
                    if (childTable != null && insertChildQa.ChildTableRef == childTable.TableRef)
                    {
                        foreach (var fldVal in insertChildQa.FieldValues)
                        {
                            if (string.IsNullOrEmpty(fldVal.ExpressionText))
                            {
                                continue;
                            }

                            if (childFls.Contains(fldVal.FieldName))
                            {
                                addStandardError6(_fieldStr, fldVal.FieldName, S._S("a child object field value of quick action"), qa.Name, _boStr, cliTable.DesignerName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the runtime action definition for its expressions and checks them.
        /// CollectionOfExpressionList may replace cliTable through the ref argument, and
        /// originalCliTable keeps the table that messages should name.
        /// </summary>
        private void CheckFieldAndRelRefsInAction(ITableMetaData cliTable, QuickActionMetaData meta, string type, string name, HashSet<string> rmFls, Dictionary<string, string> rmRels, ObjectReference objectReference)
        {
            List<ExpressionMetaData> expList = null;
            var actionDef = SystemActionDef.GetRuntimeInstance(meta);
            var originalCliTable = cliTable;
            actionDef.CollectionOfExpressionList(out expList, ref cliTable, _context);

            // Run-for-child actions evaluate against the related object, so references are matched
            // as "(other)" fields.
            if (meta.ActionType == "RunForChild")
            {
                objectReference = ObjectReference.Other;
            }

            // If the action moved on to another table, its expressions are skipped because they no
            // longer refer to this table, except for insert-child actions, whose expressions are
            // still checked.
            if (cliTable == originalCliTable || meta.ActionType == "InsertChildObject")
            {
                foreach (var exp in expList)
                {
                    // check field expression
                    foreach (var fld in FieldsThatAffectExpression(exp, objectReference, null, rmFls))
                    {
                        addStandardError6(_fieldStr, fld, type, name, _boStr, originalCliTable.DesignerName);
                    }

                    foreach (var rel in RelsThatAffectExpression(exp, rmRels))
                    {
                        addStandardError6(_relStr, rel, type, name, _boStr, originalCliTable.DesignerName);
                    }
                }
            }
        }

        /// <summary>
        /// Goes through every role policy and checks its expression row condition for this table,
        /// if it has one, for removed field and relationship references.
        /// </summary>
        private void CheckFieldAndRelRefsInRoles(ITableMetaData cliTable, HashSet<string> rmFls, Dictionary<string, string> rmRels)
        {
            foreach (var role in Meta.Readonly.GetAll<IRolePolicyMetaData>(_context))
            {
                var policy = role.Policy;
                // Policies without row conditions, or without one for this table, have nothing to
                // check.
                if (policy.BusinessObjectRowConditions == null || !policy.BusinessObjectRowConditions.ContainsKey(cliTable.TableRef))
                {
                    continue;
                }

                // Only expression-based row conditions carry an expression; other condition kinds
                // are skipped.
                if (!(policy.BusinessObjectRowConditions[cliTable.TableRef] is ExpressionRowCondition rowCondition))
                {
                    continue;
                }

                foreach (var fld in FieldsThatAffectExpression(rowCondition.Expression, ObjectReference.This, null, rmFls))
                {
                    addStandardError6(_fieldStr, fld, S._S("object permissions for business object"), cliTable.DesignerName, S._S("role"), role.RoleID);
                }

                foreach (var rel in RelsThatAffectExpression(rowCondition.Expression, rmRels))
                {
                    addStandardError6(_relStr, rel, S._S("object permissions for business object"), cliTable.DesignerName, S._S("role"), role.RoleID);
                }
            }
        }

        /// <summary>
        /// Checks the per-form read-only and required rule overrides of this table. The messages
        /// name the field, the override key as the form, and the business object.
        /// </summary>
        private void CheckFieldAndRelRefsInRuleOverrides(ITableMetaData cliTable, HashSet<string> rmFields, Dictionary<string, string> rmRels)
        {
            foreach (var rule in RuleDesignerController.FindTableRulesOverride(cliTable.TableRef, _context))
            {
                // read only rules
                if (rule.ReadOnly != null)
                {
                    // Each entry maps a field name to its override expression; the field name
                    // appears in the message.
                    foreach (var item in rule.ReadOnly)
                    {
                        foreach (var fld in FieldsThatAffectExpression(item.Value, ObjectReference.This, null, rmFields))
                        {
                            addStandardError8(_fieldStr, fld, S._S("read only rule override for field"), item.Key, S._S("form"), rule.OverrideKey, _boStr, cliTable.DesignerName);
                        }

                        foreach (var rel in RelsThatAffectExpression(item.Value, rmRels))
                        {
                            addStandardError8(_relStr, rel, S._S("read only rule override for field"), item.Key, S._S("form"), rule.OverrideKey, _boStr, cliTable.DesignerName);
                        }
                    }
                }

                // required rules
                if (rule.Required != null)
                {
                    foreach (var item in rule.Required)
                    {
                        foreach (var fld in FieldsThatAffectExpression(item.Value, ObjectReference.This, null, rmFields))
                        {
                            addStandardError8(_fieldStr, fld, S._S("required rule override for field"), item.Key, S._S("form"), rule.OverrideKey, _boStr, cliTable.DesignerName);
                        }

                        foreach (var rel in RelsThatAffectExpression(item.Value, rmRels))
                        {
                            addStandardError8(_relStr, rel, S._S("required rule override for field"), item.Key, S._S("form"), rule.OverrideKey, _boStr, cliTable.DesignerName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports link fields whose target table has lost every relationship to this table. A link
        /// field counts as broken when some removed relationship key starts with its link table ref
        /// and the table keeps no relationship key with that prefix.
        /// </summary>
        private void CheckRelRefsInLinkFields(ITableMetaData tbl, HashSet<string> rmFls, Dictionary<string, string> rmRels)
        {
            // With no removed relationships, no link field can break.
            if (rmRels == null || !rmRels.Any())
            {
                return;
            }

            foreach (var fld in tbl.Fields)
            {
                // Link fields that are themselves being removed are skipped. A null set, as in the
                // recursive pass, skips none.
                if (rmFls != null && rmFls.Contains(fld.Key))
                {
                    continue;
                }

                if (fld.Value.Link != null)
                {
                    // The trailing dot stops a prefix such as "Person#" from also matching
                    // "Person#X.tag" keys of a longer table ref.
                    var rKey = fld.Value.Link.LinkTableRef + ".";

                    if (rmRels.Keys.Any(x => x.StartsWith(rKey)) && !tbl.Relationships.Any(x => x.Key.StartsWith(rKey)))
                    {
                        // Reports the display name of the first removed relationship that matches
                        // the prefix, even if several match.
                        addStandardError6(_relStr, rmRels.First(x => x.Key.StartsWith(rKey)).Value, S._S("link field"), fld.Key, _boStr, tbl.DesignerName);
                    }
                }
            }
        }

        /// <summary>
        /// Checks object matching configurations. Those owned by this table have their trigger
        /// field, keywords field, filters and button settings checked. Those owned by other tables
        /// are checked only in search sources that search this table, with references matched as
        /// "(other)" fields.
        /// </summary>
        private void CheckFieldRefsInObjectMatching(ITableMetaData tbl, HashSet<string> rmFields)
        {
            var localizedLabel = S._S("object matching");
            // With no current HTTP context, the null-conditional passes a null request to the
            // controller.
            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            var objectMatchings = HEAT.ObjectMatching.Controllers.ObjectMatchingController.GetAllObjectMatchings(_context, ObjectMatchingChangeLoggerHelper.UpdateObjectMatching, ObjectMatchingLocalizationHelper.Instance, httpContext?.Request);

            // A null list of matchings means nothing to check.
            if (objectMatchings == null) return;

            foreach (var objectMatching in objectMatchings)
            {
                if (objectMatching.TableRef == tbl.TableRef)
                {
                    if (rmFields.Contains(objectMatching.TriggerFieldName))
                    {
                        addStandardError5(_fieldStr, objectMatching.TriggerFieldName, S._S("trigger field"), localizedLabel, objectMatching.Name);
                    }

                    if (rmFields.Contains(objectMatching.KeywordsFromFieldName))
                    {
                        addStandardError5(_fieldStr, objectMatching.KeywordsFromFieldName, S._S("keywords field"), localizedLabel, objectMatching.Name);
                    }

                    foreach (var searchSource in objectMatching.SearchSources)
                    {
                        if (searchSource.FilterConfig != null)
                        {
                            foreach (var filter in searchSource.FilterConfig)
                            {
                                // Filter expressions go through the legacy matcher, which never
                                // passes a relationship path for "(other)" references.
                                foreach (var fld in LegacyFieldsThatAffectExpression(filter.ExpressionValue.Expression, ObjectReference.This, null, rmFields))
                                {
                                    addStandardError8(_fieldStr, fld, S._S("filter expression"), filter.Name, S._S("search source"), searchSource.SourceName, localizedLabel, objectMatching.Name);
                                }
                            }
                        }

                        if (searchSource.SourceConfig?.Buttons != null)
                        {
                            foreach (var button in searchSource.SourceConfig.Buttons)
                            {
                                if (button.UpdateFields != null)
                                {
                                    foreach (var updateField in button.UpdateFields)
                                    {
                                        if (rmFields.Contains(updateField.FieldName))
                                        {
                                            addStandardError8(_fieldStr, updateField.FieldName, S._S("update field of button"), button.Label, S._S("search source"), searchSource.SourceName, localizedLabel, objectMatching.Name);
                                        }

                                        foreach (var fld in FieldsThatAffectExpression(updateField.Expression, ObjectReference.This, null, rmFields))
                                        {
                                            addStandardError8(_fieldStr, fld, S._S("update field expression of button"), button.Label, S._S("search source"), searchSource.SourceName, localizedLabel, objectMatching.Name);
                                        }
                                    }
                                }

                                if (button.DisableExpression != null)
                                {
                                    foreach (var fld in FieldsThatAffectExpression(button.DisableExpression.Expression, ObjectReference.This, null, rmFields))
                                    {
                                        addStandardError8(_fieldStr, fld, S._S("disable expression of button"), button.Label, S._S("search source"), searchSource.SourceName, localizedLabel, objectMatching.Name);
                                    }
                                }
                            }
                        }
                    }
                }
                else // checking related object's search sources
                {
                    // A matching on another table can still search this table through its search
                    // sources; only those sources are checked.
                    foreach (var searchSource in objectMatching.SearchSources)
                    {
                        if (searchSource.SourceConfig != null && searchSource.SourceConfig.TableRef == tbl.TableRef)
                        {
                            // Preview and title fields name fields of the searched table directly,
                            // so they are compared with the removed names without parsing.
                            if (rmFields.Contains(searchSource.SourceConfig.PreviewField))
                            {
                                addStandardError6(_fieldStr, searchSource.SourceConfig.PreviewField, S._S("preview field of search source"), searchSource.SourceName, localizedLabel, objectMatching.Name);
                            }

                            if (rmFields.Contains(searchSource.SourceConfig.TitleField))
                            {
                                addStandardError6(_fieldStr, searchSource.SourceConfig.TitleField, S._S("title field of search source"), searchSource.SourceName, localizedLabel, objectMatching.Name);
                            }

                            if (searchSource.FilterConfig != null)
                            {
                                foreach (var filter in searchSource.FilterConfig)
                                {
                                    // In this branch the searched table is the other object, so
                                    // "(other)" prefixed references are the ones matched.
                                    foreach (var fld in LegacyFieldsThatAffectExpression(filter.ExpressionValue.Expression, ObjectReference.Other, null, rmFields))
                                    {
                                        addStandardError8(_fieldStr, fld, S._S("filter expression"), filter.Name, S._S("search source"), searchSource.SourceName, localizedLabel, objectMatching.Name);
                                    }
                                }
                            }

                            if (searchSource.SourceConfig.Buttons != null)
                            {
                                foreach (var button in searchSource.SourceConfig.Buttons)
                                {
                                    if (button.UpdateFields != null)
                                    {
                                        foreach (var updateField in button.UpdateFields)
                                        {
                                            foreach (var fld in FieldsThatAffectExpression(updateField.Expression, ObjectReference.Other, null, rmFields))
                                            {
                                                addStandardError8(_fieldStr, fld, S._S("update field expression of button"), button.Label, S._S("search source"), searchSource.SourceName, localizedLabel, objectMatching.Name);
                                            }
                                        }
                                    }

                                    if (button.DisableExpression != null)
                                    {
                                        foreach (var fld in FieldsThatAffectExpression(button.DisableExpression.Expression, ObjectReference.Other, null, rmFields))
                                        {
                                            addStandardError8(_fieldStr, fld, S._S("disable expression of button"), button.Label, S._S("search source"), searchSource.SourceName, localizedLabel, objectMatching.Name);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a map from each id to its type selector value, read from the group table in one
        /// query. Ids with no row are missing from the map, and a primary key returned twice would
        /// make Add throw.
        /// </summary>
        private Dictionary<string, string> GetSubtypesForDeletedGroupItems(TableMetaData groupMeta, IEnumerable<string> ids)
        {
            var result = new Dictionary<string, string>();

            var query = new Query
            {
                Connection = _connection,
            };
            query.AddTable(groupMeta.TableName);
            query.AddFields(groupMeta.PrimaryKeyFieldRef, groupMeta.TypeSelectorFieldRef);
            query.AddWhere(r => SQLFunctions.In(r.tf[groupMeta.PrimaryKeyFieldRef], ids));

            foreach (var row in query)
            {
                result.Add(row.tf[groupMeta.PrimaryKeyFieldRef].FetchString(), row.tf[groupMeta.TypeSelectorFieldRef].FetchString());
            }

            return result;
        }

        private string GetSourceItemName(string tableName, string itemName, bool isDisplayField)
        {
            // With a display field this gives e.g. "Incident 'ABC'"; without one, just "Incident",
            // so a raw primary key is never shown.
            return isDisplayField ? S._S("{0} '{1}'", tableName, itemName) : tableName;
        }

        private string GetTargetItemName(string tableName, string itemName, bool isDisplayField)
        {
            // Without a display field the target reads e.g. "one or more Task records".
            return isDisplayField ? S._S("{0} '{1}'", tableName, itemName) : S._S("one or more {0} records", tableName);
        }

        private void addStandardError4(string arg0, string arg1, string arg2, string arg3)
        {
            // Message helpers that differ only in how many label and name pairs they fill in. For
            // example, addStandardError6("Field", "Phone", "calculated rule for field", "Total",
            // "business object", "Incident") gives "Field 'Phone' is used in calculated rule for
            // field 'Total' of business object 'Incident'".
            _result.AddSingleError(S._S("{0} '{1}' is used in {2} '{3}'", arg0, arg1, arg2, arg3));
        }

        private void addStandardError5(string arg0, string arg1, string arg2, string arg3, string arg4)
        {
            // The five-argument form leaves the third argument unquoted: "{0} '{1}' is used in {2}
            // of {3} '{4}'".
            _result.AddSingleError(S._S("{0} '{1}' is used in {2} of {3} '{4}'", arg0, arg1, arg2, arg3, arg4));
        }

        private void addStandardError6(string arg0, string arg1, string arg2, string arg3, string arg4, string arg5)
        {
            _result.AddSingleError(S._S("{0} '{1}' is used in {2} '{3}' of {4} '{5}'", arg0, arg1, arg2, arg3, arg4, arg5));
        }

        private void addStandardError8(string arg0, string arg1, string arg2, string arg3, string arg4, string arg5, string arg6, string arg7)
        {
            _result.AddSingleError(S._S("{0} '{1}' is used in {2} '{3}' of {4} '{5}' of {6} '{7}'", arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7));
        }

        private void addStandardError10(string arg0, string arg1, string arg2, string arg3, string arg4, string arg5, string arg6, string arg7, string arg8, string arg9)
        {
            _result.AddSingleError(S._S("{0} '{1}' is used in {2} '{3}' of {4} '{5}' of {6} '{7}' of {8} '{9}'", arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9));
        }

        private void addStandardError12(string arg0, string arg1, string arg2, string arg3, string arg4, string arg5, string arg6)
        {
            // Seven arguments: the unquoted middle label of the five-argument form plus one more
            // quoted pair.
            _result.AddSingleError(S._S("{0} '{1}' is used in {2} of {3} '{4}' of {5} '{6}'", arg0, arg1, arg2, arg3, arg4, arg5, arg6));
        }

        /// <summary>
        /// Reports removed fields and relationships referenced in a relationship's condition
        /// expression or its update-field pairs. The messages name the relationship and the table
        /// that owns it.
        /// </summary>
        private void CheckRelConditionAndUpdateFields(IRelationshipMetaData rd, ObjectReference oref, string otherTable, HashSet<string> rmFls, Dictionary<string, string> rmRels, string tableName)
        {
            // check if ObjectReference is removed field in relationship condition
            foreach (var m in FieldsThatAffectExpression(rd.Condition, oref, otherTable, rmFls))
            {
                addStandardError6(_fieldStr, m, S._S("condition for relationship"), rd.DesignerName, _boStr, tableName);
            }

            foreach (var rel in RelsThatAffectExpression(rd.Condition, rmRels))
            {
                addStandardError6(_relStr, rel, S._S("condition for relationship"), rd.DesignerName, _boStr, tableName);
            }

            if (rd.UpdateFields != null)
            {
                foreach (RelationshipUpdateFields updateField in rd.UpdateFields)
                {
                    // Check field refs in updatefields
                    var badFld = FieldReference(updateField.LeftField, oref, otherTable, rmFls);
                    if (badFld == null)
                    {
                        badFld = FieldReference(updateField.RightField, oref, otherTable, rmFls);
                    }

                    if (badFld != null)
                    {
                        addStandardError6(_fieldStr, badFld, S._S("update fields for relationship"), rd.DesignerName, _boStr, tableName);
                    }

                    // Check relationship refs in updatefields
                    var badRel = RelReference(updateField.LeftField, rmRels);
                    if (badRel == null)
                    {
                        badRel = RelReference(updateField.RightField, rmRels);
                    }

                    if (badRel != null)
                    {
                        addStandardError6(_relStr, badRel, S._S("update fields for relationship"), rd.DesignerName, _boStr, tableName);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the category, foreign key and primary key fields of a foreign-key relationship
        /// against the removed fields, reporting only the first match in that order. Relationships
        /// of other implementations, or without a foreign key, are skipped.
        /// </summary>
        private void CheckRelForeignKey(IRelationshipMetaData rd, ObjectReference oref, string otherTable, HashSet<string> rmFls, string tableName)
        {
            if (rd.Implementation != RelationshipImplementation.ForeignKey || rd.ForeignKey == null)
            {
                return;
            }

            var badFld = FieldReference(rd.ForeignKey.FKCategoryField, oref, otherTable, rmFls);
            if (badFld == null)
            {
                badFld = FieldReference(rd.ForeignKey.FKField, oref, otherTable, rmFls);
            }

            if (badFld == null)
            {
                badFld = FieldReference(rd.ForeignKey.PKField, oref, otherTable, rmFls);
            }

            if (badFld != null)
            {
                addStandardError6(_fieldStr, badFld, S._S("foreign key for relationship"), rd.DesignerName, _boStr, tableName);
            }
        }

        /// <summary>
        /// Turns a link reference on _table into the bracketed relationship form. For link field
        /// "Owner" linking "Employee#" via tag "OwnerRel" and field "FullName", it returns
        /// "[Employee#.OwnerRel]FullName". It returns null when the name is not a link field of
        /// _table.
        /// </summary>
        private string LinkFieldRefToRelationshipRef(string linkFld, string otherFld)
        {
            if (!_table.Fields.ContainsKey(linkFld))
            {
                return null;
            }

            var fieldMeta = _table.Fields[linkFld];

            if (fieldMeta.Link == null)
            {
                return null;
            }

            // The first relationship whose foreign key matches the link's table and id field
            // supplies the tag.
            var rel = _table.FindRelationshipsByForeignKey(_context, fieldMeta.Link.LinkTableRef, fieldMeta.Link.LinkIdFieldRef).FirstOrDefault();

            return string.Format("[{0}.{1}]{2}", fieldMeta.Link.LinkTableRef, rel.Tag, otherFld);
        }

        // exp is an expression, e.g.
        // "Name"
        // "[link:owner]Full Name"
        // "[Person#.PersonData-AddressRelated-Relationship]Business Phone"
        // oref is the object reference of the testing for, e.g.
        // ObjectReference.This
        // ObjectReference.Other
        // ObjectReference.Explicit
        // otherObject is the related object name if it'd explicit match
        private string FieldReference(string exp, ObjectReference oref, string otherObject, HashSet<string> fields, string otherObjectRel = null)
        {
            // Returns the removed field name an expression reference hits, or null. A null
            // reference never matches.
            if (exp == null)
            {
                return null;
            }

            switch (oref)
            {
                case ObjectReference.This:
                {
                    // An "(other)" reference under ObjectReference.This can only be matched when a
                    // relationship path is given; without one it is ignored.
                    if (exp.StartsWith("(other)"))
                    {
                        // if it denotes the other object, check against otherObjectRel, which
                        // contains the rel of the source object, necessary if the expression is to
                        // find a certain removed relationships
                        if (otherObjectRel == null)
                        {
                            return null;
                        }
                        // Example: "(other)Phone" with otherObjectRel "Employee#.Owner" becomes
                        // "[Employee#.Owner]Phone", which can then match the bracketed removed
                        // names.
                        exp = exp.Replace("(other)", string.Format("[{0}]", otherObjectRel));
                    }

                    // For "[link:Owner]FullName", the link field itself is tested first, then the
                    // bracketed relationship form of the linked field.
                    var linkFieldMatch = reLinkField.Match(exp);
                    if (linkFieldMatch.Success)
                    {
                        // check tag first, e.g. [link:owner], if it matches, the field is removed
                        if (fields.Contains(linkFieldMatch.Groups[1].Value))
                        {
                            // A removed link field is reported by its own name, since every
                            // reference through it breaks.
                            return linkFieldMatch.Groups[1].Value;
                        }

                        var linkRel = LinkFieldRefToRelationshipRef(linkFieldMatch.Groups[1].Value, linkFieldMatch.Groups[2].Value);
                        if (linkRel != null && fields.Contains(linkRel))
                        {
                            // When the relationship form was removed, which happens in the
                            // recursive pass, the plain linked field name ("FullName") is
                            // reported.
                            return linkFieldMatch.Groups[2].Value;
                        }
                    }

                    if (fields.Contains(exp))
                    {
                        // for related objects, only return the reference as the field. E.g. [Person#.PersonData-AddressRelated-Relationship]Business Phone -> Business Phone
                        linkFieldMatch = reRelatedField.Match(exp);
                        // An exact match of a bracketed name reports only its trailing field, e.g.
                        // "[Employee#.OwnerLink]Phone" gives "Phone". A plain name is returned as
                        // it is.
                        return linkFieldMatch.Success ? linkFieldMatch.Groups[3].Value : exp;
                    }

                    break;
                }
                case ObjectReference.Other:
                {
                    if (exp.StartsWith("(other)"))
                    {
                        // Under ObjectReference.Other, only "(other)" references count. The
                        // seven-character prefix is dropped before the lookup, so "(other)Phone"
                        // matches "Phone".
                        return fields.Contains(exp.Substring(7)) ? exp.Substring(7) : null;
                    }

                    break;
                }
            }

            // check if the expression references another table, like [Person#.Email1]
            if (otherObject != null)
            {
                // The explicit form: a "[Table#Sub.tag]Field" reference matches when otherObject
                // starts with the captured "Table#" and the field is removed.
                var relatedFieldMatch = reRelatedField.Match(exp);
                if (relatedFieldMatch.Success && otherObject.StartsWith(relatedFieldMatch.Groups[1].Value) && fields.Contains(relatedFieldMatch.Groups[3].Value))
                {
                    return relatedFieldMatch.Groups[3].Value;
                }
            }

            return null;
        }

        private HashSet<string> FieldsThatAffectExpression(IExpressionMetaData exp, ObjectReference oref, string otherObject, HashSet<string> fields, string otherObjectRel = null)
        {
            var result = new HashSet<string>();
            // Returns an empty set when the expression, the removed set or the expression's field
            // list is missing or empty. The set also stops the same field being reported twice for
            // one expression.
            if (exp != null && fields != null && fields.Count > 0 && exp.FieldRefs != null)
            {
                foreach (var m in exp.FieldRefs.Select(f => FieldReference(f, oref, otherObject, fields, otherObjectRel)).Where(m => m != null))
                {
                    result.Add(m);
                }
            }

            return result;
        }

        private HashSet<string> LegacyFieldsThatAffectExpression(IExpressionMetaData exp, ObjectReference oref, string otherObject, HashSet<string> fields)
        {
            var result = new HashSet<string>();
            if (exp != null && fields != null && fields.Count > 0 && exp.FieldRefs != null)
            {
                // Identical to FieldsThatAffectExpression except that no relationship path is
                // passed, so "(other)" references under ObjectReference.This never match.
                foreach (var m in exp.FieldRefs.Select(f => FieldReference(f, oref, otherObject, fields)).Where(m => m != null))
                {
                    result.Add(m);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the display name of the removed relationship an expression reference goes
        /// through, or null.
        /// </summary>
        private string RelReference(string exp, Dictionary<string, string> rels, string otherObjectRel = null)
        {
            if (exp == null)
            {
                return null;
            }

            // check other obj
            if (otherObjectRel != null && rels.ContainsKey(otherObjectRel) && exp.Contains("(other)"))
            {
                // Any reference containing "(other)" counts when its relationship path is itself
                // among the removed relationships.
                return rels[otherObjectRel];
            }

            // Only bracketed "[Table#Sub.tag]Field" references name a relationship; plain fields
            // and link references return null.
            var m = reRelatedField2.Match(exp);
            if (!m.Success)
            {
                return null;
            }

            // Rebuilds the relationship key from the reference, e.g. "[Person#.Addr]Phone" gives
            // "Person#.Addr". An empty tag is replaced by _emptyInternalRefSub, so with
            // "Incident#" set, "[Person#.]Phone" gives "Person#.Incident#".
            var tempExplicitName = m.Groups[1].Value + m.Groups[2].Value + "." + ReplaceEmptyInternalRef(m.Groups[3].Value);
            return rels.Keys.Contains(tempExplicitName) ? rels[tempExplicitName] : null;
        }

        private HashSet<string> RelsThatAffectExpression(IExpressionMetaData exp, Dictionary<string, string> rels, string otherObjectRel = null)
        {
            var result = new HashSet<string>();
            // Gives an empty set for missing or empty input, and reports each removed relationship
            // at most once per expression.
            if (exp != null && rels != null && rels.Count > 0 && exp.FieldRefs != null)
            {
                foreach (var m in exp.FieldRefs.Select(f => RelReference(f, rels, otherObjectRel)).Where(m => m != null))
                {
                    result.Add(m);
                }
            }

            return result;
        }

        /// <summary>
        /// Shared by the field-rule checks: reports removed fields and relationships in one
        /// expression, naming the rule type, its field and the business object.
        /// </summary>
        private void CheckRuleExpression(IExpressionMetaData exp, HashSet<string> rmFls, Dictionary<string, string> rmRels, string type, string fldName, string boName, string otherObjectRel = null)
        {
            foreach (var fld in FieldsThatAffectExpression(exp, ObjectReference.This, null, rmFls))
            {
                addStandardError6(_fieldStr, fld, type, fldName, _boStr, boName);
            }

            foreach (var rel in RelsThatAffectExpression(exp, rmRels, otherObjectRel))
            {
                addStandardError6(_relStr, rel, type, fldName, _boStr, boName);
            }
        }

        private string GetReadableFieldName(string fldName)
        {
            // if fldName is like [IssueO.O_rel_tag]xxxx, onlyl show the fields name only
            if (!string.IsNullOrEmpty(fldName))
            {
                // Strips the bracketed relationship prefix, so "[Issue#.Tag]Subject" becomes
                // "Subject". Names that do not match, including plain names, come back unchanged.
                var m = reRelatedField2.Match(fldName);
                if (m.Success)
                {
                    return m.Groups[4].Value;
                }
            }

            return fldName;
        }

        /// <summary>
        /// Label controls prefer their label and grid columns their header, each falling back to
        /// the name. Other form controls use their name, and anything else gets a fixed
        /// placeholder.
        /// </summary>
        private string GetReadableControlName(object obj)
        {
            if (obj is FormLabelControlMetaData labelControl)
            {
                return !string.IsNullOrEmpty(labelControl.Label) ? labelControl.Label : labelControl.Name;
            }

            if (obj is FormControlMetaData control)
            {
                return control.Name;
            }

            if (obj is GridColumnMetaData column)
            {
                return !string.IsNullOrEmpty(column.Header) ? column.Header : column.Name;
            }

            return "[Unknown Control Type]";
        }

        /// <summary>
        /// Checks one expression of a named item inside a named parent and reports it with the
        /// eight-part message. Each of the two checks is skipped when its removed set is null or
        /// empty.
        /// </summary>
        private void CheckExpressionForRemovedFieldsAndRels(HashSet<string> rmFls, Dictionary<string, string> rmRels, IExpressionMetaData exp, string expType, string itemName, string parentType, string parentName, string tableRef)
        {
            if (exp == null)
            {
                return;
            }

            if (rmFls != null && rmFls.Count > 0)
            {
                foreach (var m in FieldsThatAffectExpression(exp, ObjectReference.This, null, rmFls))
                {
                    addStandardError8(_fieldStr, m, expType, itemName, parentType, parentName, _boStr, tableRef);
                }
            }

            if (rmRels != null && rmRels.Count > 0)
            {
                foreach (var rel in RelsThatAffectExpression(exp, rmRels))
                {
                    addStandardError8(_relStr, rel, expType, itemName, parentType, parentName, _boStr, tableRef);
                }
            }
        }

        /// <summary>
        /// An empty or null tag becomes _emptyInternalRefSub, which is "" outside the recursive
        /// pass and the inspected table's ref inside it.
        /// </summary>
        private string ReplaceEmptyInternalRef(string internalRef)
        {
            if (string.IsNullOrEmpty(internalRef))
            {
                return _emptyInternalRefSub;
            }

            return internalRef;
        }
    }
}
