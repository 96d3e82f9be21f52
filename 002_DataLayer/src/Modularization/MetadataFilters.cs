/*
 * Filters tenant metadata against module items: each filter pairs one metadata class with one kind
 * of TenantModuleItem, and the abstract base implements IMetaDataFilter by narrowing the supplied
 * module items to that kind before calling typed hooks. There are three stages. PreFilterInstance
 * decides from an id and a type alone. FilterInstance returns a yes/no answer for a loaded
 * instance. FilterProperties edits the instance in place, dropping workspaces, relationships,
 * panels, validated fields or controls that refer to matching tables or relationships or to
 * metadata that cannot be found. When no module item of the filter's kind is present, both
 * instance stages return false and property filtering does nothing. Filters that must look up
 * related metadata get a MetadataRetriever bound to the caller's session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Modularization
{
    /// <summary>
    /// Base for the typed filters: TMetaData is the metadata class handled and TModuleItem the
    /// module-item kind reacted to. Subclasses override only the hooks they need; the defaults
    /// return false or leave the instance unchanged.
    /// </summary>
    abstract class TypedMetadataFilter<TMetaData, TModuleItem>
        : IConstrainedMetaDataFilter<TMetaData> where TMetaData : class
        where TModuleItem : TenantModuleItem
    {
        /// <summary>
        /// Narrows moduleItems to TModuleItem with a deferred OfType query, so each later
        /// enumeration re-scans the dictionary. With no item of that kind the answer is false and
        /// the hook is not called; otherwise the id and type go to PreFilterInstanceInternal.
        /// </summary>
        bool IMetaDataFilter.PreFilterInstance(string id, Type metaDataType, TenantModuleItemsDictionary moduleItems)
        {
            IEnumerable<TModuleItem> relevantItems = moduleItems.OfType<TModuleItem>();
            if (!relevantItems.Any())
            {
                return false;
            }
            return this.PreFilterInstanceInternal(id, metaDataType, relevantItems);
        }

        bool IMetaDataFilter.FilterInstance(object metaData, TenantModuleItemsDictionary moduleItems)
        {
            // The cast assumes the caller passes an instance of TMetaData; any other type throws
            // InvalidCastException.
            TMetaData typedMetaData = (TMetaData)metaData;
            IEnumerable<TModuleItem> relevantItems = moduleItems.OfType<TModuleItem>();
            // Same rule as the pre-filter: no relevant module item means false, so the
            // FilterInstance overrides only run with at least one item.
            if (!relevantItems.Any())
            {
                return false;
            }
            return this.FilterInstance(typedMetaData, relevantItems);
        }

        void IMetaDataFilter.FilterProperties(object metaData, TenantModuleItemsDictionary moduleItems, ISessionContext sessionContext)
        {
            // Null metadata returns before the cast, so the property hooks are never handed null
            // from here.
            if (metaData == null)
            {
                return;
            }
            TMetaData typedMetaData = (TMetaData)metaData;
            IEnumerable<TModuleItem> relevantItems = moduleItems.OfType<TModuleItem>();
            if (relevantItems.Any())
            {
                // A new retriever is made per call, bound to this session, and only when a
                // relevant item exists.
                MetadataRetriever metadataRetriever = new MetadataRetriever(sessionContext);
                this.FilterProperties(typedMetaData, relevantItems, metadataRetriever);
            }
        }

        /// <summary>
        /// Looks up related metadata for property filters through the session it was built with.
        /// </summary>
        internal class MetadataRetriever
        {
            public MetadataRetriever(ISessionContext sessionContext)
            {
                this.sessionContext = sessionContext;
            }

            public TRelatedMetaData GetMetadata<TRelatedMetaData>(string id)
                where TRelatedMetaData : class, MetaDataDefinition.Revisions.R1.IReadOnlyMetaData
            {
                // Requesting the filter's own metadata type throws; the message treats such a
                // request as possible recursion. The test is exact type equality, so an interface
                // or any other type passes, e.g. FormControlFilter (FormMetaData) may request
                // ITableMetaData.
                if (typeof(TRelatedMetaData) == typeof(TMetaData))
                {
                    throw new InvalidOperationException("Suspicious call, possible recursion while processing metadata.");
                }
                // Most callers in this file treat null as missing metadata and drop the entry that
                // referred to it; FormControlFilter instead skips its table checks when the table
                // itself is not found.
                return Meta.Readonly.Get<TRelatedMetaData>(id, this.sessionContext, null);
            }

            ISessionContext sessionContext;
        }

        /// <summary>
        /// Default is false; TableRelationshipFilter is the only filter in this file that overrides
        /// it to decide from the id.
        /// </summary>
        protected virtual bool PreFilterInstanceInternal(string id, Type metaDataType, IEnumerable<TModuleItem> moduleItems)
        {
            return false;
        }

        /// <summary>
        /// Overload that receives the retriever; by default it forwards to the two-argument
        /// overload, so only filters needing lookups (TableValidationFieldFilter,
        /// FormControlFilter) override this one.
        /// </summary>
        protected virtual void FilterProperties(TMetaData metaData, IEnumerable<TModuleItem> moduleItems, MetadataRetriever metadataRetriever)
        {
            this.FilterProperties(metaData, moduleItems);
        }

        protected virtual void FilterProperties(TMetaData metaData, IEnumerable<TModuleItem> moduleItems)
        {
        }

        /// <summary>
        /// Default false, for filters that only edit properties.
        /// </summary>
        protected virtual bool FilterInstance(TMetaData metaData, IEnumerable<TModuleItem> moduleItems)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes ObjectWorkspace entries whose objectRef matches a business-object module item, from
    /// both Workspaces and MobileWorkspaces.
    /// </summary>
    class WorkspaceFilterByTableRef
        : TypedMetadataFilter<RoleWindowOptions, BusinessObjectTenantModuleItem>
    {
        /// <summary>
        /// Returns true only when filtering leaves both lists empty, a null list counting as empty.
        /// Example: one ObjectWorkspace matching an item plus a null MobileWorkspaces gives counts
        /// 0 and 0, so true. The filtered lists are computed here but not stored.
        /// </summary>
        protected override bool FilterInstance(RoleWindowOptions metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            if (!moduleItems.Any())
            {
                return false;
            }

            // No object or mobile workspace left
            return GetFilteredWorkspaces(metaData.Workspaces, moduleItems).Count == 0 &&
                GetFilteredWorkspaces(metaData.MobileWorkspaces, moduleItems).Count == 0;
        }

        /// <summary>
        /// Replaces both lists with filtered copies; a null list comes back as an empty list, not
        /// null.
        /// </summary>
        protected override void FilterProperties(RoleWindowOptions metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            if (moduleItems.Any())
            {
                metaData.Workspaces = GetFilteredWorkspaces(metaData.Workspaces, moduleItems);
                metaData.MobileWorkspaces = GetFilteredWorkspaces(metaData.MobileWorkspaces, moduleItems);
            }
        }

        /// <summary>
        /// Builds a new list and leaves the original untouched. Only ObjectWorkspace entries are
        /// tested: their jsonConfig is parsed and the objectRef value, converted to a string, is
        /// matched against each item; entries of other types or without objectRef are kept.
        /// shouldInclude marks a match, and matched entries are the ones left out.
        /// </summary>
        private static List<WorkspaceConfig> GetFilteredWorkspaces(List<WorkspaceConfig> originalWorkspaces, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            if (originalWorkspaces == null)
            {
                return new List<WorkspaceConfig>();
            }
            List<WorkspaceConfig> newWorkspaces = new List<WorkspaceConfig>(originalWorkspaces.Count);
            foreach (WorkspaceConfig originalWorkspace in originalWorkspaces)
            {
                bool shouldInclude = false;
                if (originalWorkspace.workspaceType == "ObjectWorkspace")
                {
                    Dictionary<string, object> jsonConfigDictionary = JsonObject.JsonToDictionary(originalWorkspace.jsonConfig);
                    object tableRefObj;
                    if (jsonConfigDictionary.TryGetValue("objectRef", out tableRefObj))
                    {
                        foreach (BusinessObjectTenantModuleItem moduleItem in moduleItems)
                        {
                            if (moduleItem.MatchesTableRef(Convert.ToString(tableRefObj)))
                            {
                                shouldInclude = true;
                                break;
                            }
                        }
                    }
                }
                if (!shouldInclude)
                {
                    newWorkspaces.Add(originalWorkspace);
                }
            }
            return newWorkspaces;
        }
    }

    /// <summary>
    /// Same shape as the table-ref workspace filter, but drops workspaces whose workspaceType
    /// equals a workspace module item's Name.
    /// </summary>
    class WorkspaceFilterByTypeName
        : TypedMetadataFilter<RoleWindowOptions, WorkspaceTenantModuleItem>
    {
        /// <summary>
        /// True only when no workspace remains in either list, null lists counting as empty.
        /// </summary>
        protected override bool FilterInstance(RoleWindowOptions metaData, IEnumerable<WorkspaceTenantModuleItem> moduleItems)
        {
            if (!moduleItems.Any())
            {
                return false;
            }

            return GetFilteredWorkspaces(metaData.Workspaces, moduleItems).Count == 0 &&
                GetFilteredWorkspaces(metaData.MobileWorkspaces, moduleItems).Count == 0;
        }

        protected override void FilterProperties(RoleWindowOptions metaData, IEnumerable<WorkspaceTenantModuleItem> moduleItems)
        {
            if (moduleItems.Any())
            {
                metaData.Workspaces = GetFilteredWorkspaces(metaData.Workspaces, moduleItems);
                metaData.MobileWorkspaces = GetFilteredWorkspaces(metaData.MobileWorkspaces, moduleItems);
            }
        }

        private static List<WorkspaceConfig> GetFilteredWorkspaces(List<WorkspaceConfig> originalWorkspaces, IEnumerable<WorkspaceTenantModuleItem> moduleItems)
        {
            if (originalWorkspaces == null)
            {
                return new List<WorkspaceConfig>();
            }
            List<WorkspaceConfig> newWorkspaces = new List<WorkspaceConfig>(originalWorkspaces.Count);
            foreach (WorkspaceConfig originalWorkspace in originalWorkspaces)
            {
                bool shouldInclude = false;
                foreach (WorkspaceTenantModuleItem moduleItem in moduleItems)
                {
                    // Plain string equality, so the comparison is ordinal and case-sensitive: type
                    // "Board" matches an item named "Board" but not "board".
                    if (originalWorkspace.workspaceType == moduleItem.Name)
                    {
                        shouldInclude = true;
                        break;
                    }
                }
                if (!shouldInclude)
                {
                    newWorkspaces.Add(originalWorkspace);
                }
            }
            return newWorkspaces;
        }
    }

    /// <summary>
    /// Strips relationships that lead to tables named by business-object module items, and can rule
    /// a table in from its id alone.
    /// </summary>
    class TableRelationshipFilter
        : TypedMetadataFilter<TableMetaData, BusinessObjectTenantModuleItem>
    {
        /// <summary>
        /// True when the table id itself matches a module item's table ref; FilterInstance stays at
        /// the default false.
        /// </summary>
        protected override bool PreFilterInstanceInternal(string id, Type metaDataType, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            return moduleItems.Any(bo => bo.MatchesTableRef(id));
        }

        protected override void FilterProperties(TableMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            if (metaData.Relationships != null)
            {
                // Relationships are rebuilt into a new dictionary holding only keys that no module
                // item matches as a relationship key.
                Dictionary<string, RelationshipMetaData> newRelationships = new Dictionary<string, RelationshipMetaData>();
                foreach (var pair in metaData.Relationships)
                {
                    bool shouldInclude = false;
                    foreach (BusinessObjectTenantModuleItem moduleItem in moduleItems)
                    {
                        // The loop stops at the first matching item, so shouldInclude ends true
                        // only on a match; matched keys are the ones left out.
                        shouldInclude = moduleItem.MatchesRelationshipKey(pair.Key);
                        if (shouldInclude)
                        {
                            break;
                        }
                    }
                    if (!shouldInclude)
                    {
                        newRelationships.Add(pair.Key, pair.Value);
                    }
                }
                metaData.Relationships = newRelationships;
            }
            // Rel2 entries are judged by their TableRefThere value rather than by their key.
            if (metaData.Rel2 != null)
            {
                Dictionary<string, Rel2MetaData> newRelationships = new Dictionary<string, Rel2MetaData>();
                foreach (var pair in metaData.Rel2)
                {
                    Rel2MetaData relationship = pair.Value;
                    bool shouldInclude = false;
                    foreach (BusinessObjectTenantModuleItem moduleItem in moduleItems)
                    {
                        if (moduleItem.MatchesTableRef(relationship.TableRefThere))
                        {
                            shouldInclude = true;
                            break;
                        }
                    }
                    if (!shouldInclude)
                    {
                        newRelationships.Add(pair.Key, pair.Value);
                    }
                }
                metaData.Rel2 = newRelationships;
            }
        }
    }

    /// <summary>
    /// Drops validated fields whose validation list cannot be found through the retriever.
    /// </summary>
    class TableValidationFieldFilter
        : TypedMetadataFilter<TableMetaData, BusinessObjectTenantModuleItem>
    {
        /// <summary>
        /// Does not read moduleItems itself, but runs only when at least one business-object item
        /// is present, because the base skips the call otherwise.
        /// </summary>
        protected override void FilterProperties(TableMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems, MetadataRetriever metadataRetriever)
        {
            if (metaData.ValidatedFields != null)
            {
                // Keys are gathered first and removed afterwards so ValidatedFields is not changed
                // while it is being enumerated.
                List<string> keysToRemove = new List<string>();
                foreach (var pair in metaData.ValidatedFields)
                {
                    ValidatedFieldMetaData validatedField = pair.Value;
                    ValidationListDefinition validationList = metadataRetriever.GetMetadata<ValidationListDefinition>(validatedField.ValidatorRef);
                    if (validationList == null)
                    {
                        keysToRemove.Add(pair.Key);
                    }
                }
                foreach (string keyToRemove in keysToRemove)
                {
                    metaData.ValidatedFields.Remove(keyToRemove);
                }
            }
        }
    }

    /// <summary>
    /// Flags a whole layout whose table matches, and removes child panels on form views that point
    /// at matching tables.
    /// </summary>
    class LayoutChildTabsFilter
        : TypedMetadataFilter<LayoutMetaData, BusinessObjectTenantModuleItem>
    {
        protected override bool FilterInstance(LayoutMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            return moduleItems.Any(mi => mi.MatchesTableRef(metaData.TableRef));
        }

        protected override void FilterProperties(LayoutMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            // Only FormViewMetaData views with a ChildPanels list are touched; each gets a new
            // list holding the panels whose TableRef matches no item.
            foreach (ViewMetaData view in metaData.Views)
            {
                FormViewMetaData formView = view as FormViewMetaData;
                if (formView != null && formView.ChildPanels != null)
                {
                    List<FormViewChildPanelMetaData> panels = new List<FormViewChildPanelMetaData>(formView.ChildPanels.Count);
                    foreach (FormViewChildPanelMetaData panel in formView.ChildPanels)
                    {
                        bool shouldInclude = false;
                        foreach (BusinessObjectTenantModuleItem moduleItem in moduleItems)
                        {
                            if (moduleItem.MatchesTableRef(panel.TableRef))
                            {
                                shouldInclude = true;
                                break;
                            }
                        }
                        if (!shouldInclude)
                        {
                            panels.Add(panel);
                        }
                    }
                    formView.ChildPanels = panels;
                }
            }
        }
    }

    /// <summary>
    /// Flags a quick action when its own table ref, a type-specific child table ref, or any nested
    /// action refers to a matching table.
    /// </summary>
    class QuickActionFilterByTableRef
        : TypedMetadataFilter<QuickActionMetaData, BusinessObjectTenantModuleItem>
    {
        protected override bool FilterInstance(QuickActionMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            return ShouldFilterQuickAction(metaData, moduleItems);
        }

        /// <summary>
        /// Checks run in order and return on the first match. The type tests are separate ifs, so
        /// an action that is several of these types is tested for each. Example: a composite whose
        /// second action is an InsertChildObjectAction with a matching ChildTableRef returns true
        /// through ShouldFilterAny.
        /// </summary>
        private static bool ShouldFilterQuickAction(QuickActionMetaData quickActionMeta, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            if (MatchesTableRef(quickActionMeta.TableRef, moduleItems))
            {
                return true;
            }

            if (quickActionMeta is InsertChildObjectActionMetaData insertChildAction)
            {
                if (MatchesTableRef(insertChildAction.ChildTableRef, moduleItems))
                {
                    return true;
                }
            }
            if (quickActionMeta is RunForChildActionMetaData forChildAction)
            {
                if (MatchesTableRef(forChildAction.ChildTableRef, moduleItems))
                {
                    return true;
                }
            }
            if (quickActionMeta is UpdateObjectActionMetaData updateObjectAction)
            {
                if (MatchesTableRef(updateObjectAction.ChildTableRef, moduleItems))
                {
                    return true;
                }
            }
            if (quickActionMeta is TemplateItemActionMetaData templateItemAction)
            {
                // Template and composite actions recurse into their nested action lists, so the
                // depth of recursion follows the nesting in the metadata.
                if (ShouldFilterAny(templateItemAction.actions, moduleItems))
                {
                    return true;
                }
            }
            if (quickActionMeta is CompositeActionMetaData composite)
            {
                if (ShouldFilterAny(composite.actions, moduleItems))
                {
                    return true;
                }
            }
            if (quickActionMeta is SendEmailActionMetaData emailAction)
            {
                if (MatchesTableRef(emailAction.ChildTableRef, moduleItems))
                {
                    return true;
                }
            }
            if (quickActionMeta is SearchAndLinkActionMetaData searchAndLinkAction)
            {
                if (MatchesTableRef(searchAndLinkAction.ChildTableRef, moduleItems))
                {
                    return true;
                }
            }
            if (quickActionMeta is SearchAndUnlinkActionMetaData searchAndUnlinkAction)
            {
                if (MatchesTableRef(searchAndUnlinkAction.ChildTableRef, moduleItems))
                {
                    return true;
                }
            }
            if (quickActionMeta is GscSearchAndLinkActionMetaData gscSearchAndLinkAction)
            {
                if (MatchesTableRef(gscSearchAndLinkAction.ChildTableRef, moduleItems))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool MatchesTableRef(string tableRef, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            return MetadataFilterUtils.MatchesTableRef(tableRef, moduleItems);
        }

        /// <summary>
        /// A null action list yields false; otherwise true as soon as one nested action would be
        /// flagged.
        /// </summary>
        private static bool ShouldFilterAny(List<QuickActionMetaData> actions, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            if (actions != null)
            {
                foreach (QuickActionMetaData quickActionMetaData in actions)
                {
                    if (ShouldFilterQuickAction(quickActionMetaData, moduleItems))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Flags a UI action whose command data JSON names a matching table under ChildObjectType or
    /// NewObjectType.
    /// </summary>
    class UIQuickActionFilter
        : TypedMetadataFilter<UIActionActionMetaData, BusinessObjectTenantModuleItem>
    {
        protected override bool FilterInstance(UIActionActionMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            // Null or empty command text leaves nothing to check, so the result is false.
            if (!string.IsNullOrEmpty(metaData.__CommandDataText))
            {
                Dictionary<string, object> commandDataDictionary = JsonObject.JsonToDictionary(metaData.__CommandDataText);
                if (this.CheckTableRef("ChildObjectType", commandDataDictionary, moduleItems) ||
                    this.CheckTableRef("NewObjectType", commandDataDictionary, moduleItems))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A missing property, or one whose value converts to an empty string, gives false;
        /// otherwise true when any module item matches the table ref.
        /// </summary>
        private bool CheckTableRef(string propName, Dictionary<string, object> propDict, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            object tableRefObj;
            if (propDict.TryGetValue(propName, out tableRefObj))
            {
                string tableRef = Convert.ToString(tableRefObj);
                if (!string.IsNullOrEmpty(tableRef))
                {
                    return moduleItems.Any(mi => mi.MatchesTableRef(tableRef));
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The decision is delegated to MetadataFilterUtils with the child table ref and the search
    /// query.
    /// </summary>
    class SearchAndLinkActionFilter
        : TypedMetadataFilter<SearchAndLinkActionMetaData, BusinessObjectTenantModuleItem>
    {
        protected override bool FilterInstance(SearchAndLinkActionMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            return MetadataFilterUtils.FilterSearchAndLink(metaData.ChildTableRef, metaData.SearchQuery, moduleItems);
        }
    }

    class SearchAndUnlinkActionFilter
        : TypedMetadataFilter<SearchAndUnlinkActionMetaData, BusinessObjectTenantModuleItem>
    {
        protected override bool FilterInstance(SearchAndUnlinkActionMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            return MetadataFilterUtils.FilterSearchAndUnlink(metaData.ChildTableRef, metaData.SearchQuery, moduleItems);
        }
    }

    /// <summary>
    /// Uses the same FilterSearchAndLink helper as the plain search-and-link filter.
    /// </summary>
    class GscSearchAndLinkActionFilter
        : TypedMetadataFilter<GscSearchAndLinkActionMetaData, BusinessObjectTenantModuleItem>
    {
        protected override bool FilterInstance(GscSearchAndLinkActionMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            return MetadataFilterUtils.FilterSearchAndLink(metaData.ChildTableRef, metaData.SearchQuery, moduleItems);
        }
    }

    /// <summary>
    /// Removes form controls that use filtered relationships, missing quick actions, matching
    /// linked or grid tables, or missing validation lists, then unlinks them from every cell.
    /// </summary>
    class FormControlFilter
        : TypedMetadataFilter<FormMetaData, BusinessObjectTenantModuleItem>
    {
        /// <summary>
        /// Decisions go into removeControlKeys during the loop and are applied at the end, so
        /// Controls is not modified while being enumerated; one control can be listed more than
        /// once when several checks hit.
        /// </summary>
        protected override void FilterProperties(FormMetaData metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems, MetadataRetriever metadataRetriever)
        {
            List<string> removeControlKeys = new List<string>();
            foreach (var pair in metaData.Controls)
            {
                FormControlMetaData field = pair.Value;
                // AllFields fills the set with the field references the control uses; the same set
                // is reused below for the validated-field check.
                HashSet<string> fieldRefs = new HashSet<string>();
                field.AllFields(fieldRefs);
                foreach (string fieldRef in fieldRefs)
                {
                    // A reference starting with '[' names a relationship up to the first ']'.
                    // Example: "[Rel]Name" has ']' at index 4, so Substring(1, 3) gives "Rel".
                    // IndexOf returns -1 when there is no ']', and the index > 0 test skips that
                    // case.
                    if (fieldRef.StartsWith("["))
                    {
                        int index = fieldRef.IndexOf("]");
                        if (index > 0)
                        {
                            string relationshipName = fieldRef.Substring(1, index - 1);
                            bool shouldRemove = moduleItems.Any(mi => mi.MatchesRelationshipKey(relationshipName));
                            if (shouldRemove)
                            {
                                removeControlKeys.Add(pair.Key);
                            }
                        }
                    }
                }
                FormCommandButtonControlMetaData commandButton = field as FormCommandButtonControlMetaData;
                if (commandButton?.ButtonAction != null)
                {
                    // The button's CommandData JSON may carry a QuickActionId; its value is cast
                    // to string, so it must be a JSON string. A button whose quick action no
                    // longer resolves is removed.
                    Dictionary<string, object> commandDataDictionary = JsonObject.JsonToDictionary(commandButton.ButtonAction.CommandData);
                    if (commandDataDictionary.TryGetValue("QuickActionId", out object quickActionIdObj))
                    {
                        QuickActionMetaData quickActionMeta = metadataRetriever.GetMetadata<QuickActionMetaData>((string)quickActionIdObj);
                        if (quickActionMeta == null)
                        {
                            removeControlKeys.Add(pair.Key);
                        }
                    }
                }
                SocialShareControlMetaData shareButton = field as SocialShareControlMetaData;
                if (shareButton != null && !string.IsNullOrEmpty(shareButton.Action))
                {
                    // Share buttons are handled the same way, reading QuickActionId from the
                    // Action JSON.
                    Dictionary<string, object> actionDataDictionary = JsonObject.JsonToDictionary(shareButton.Action);
                    if (actionDataDictionary.TryGetValue("QuickActionId", out object quickActionIdObj))
                    {
                        QuickActionMetaData quickActionMeta = metadataRetriever.GetMetadata<QuickActionMetaData>((string)quickActionIdObj);
                        if (quickActionMeta == null)
                        {
                            removeControlKeys.Add(pair.Key);
                        }
                    }
                }
                // The remaining checks need the form's table metadata; they are skipped when the
                // form has no TableRef or the table cannot be found.
                if (!string.IsNullOrWhiteSpace(metaData.TableRef))
                {
                    ITableMetaData tableMeta = metadataRetriever.GetMetadata<ITableMetaData>(metaData.TableRef);
                    if (tableMeta != null)
                    {
                        FormLinkFieldControlMetaData linkField = field as FormLinkFieldControlMetaData;
                        if (linkField != null)
                        {
                            string fieldRef = linkField.FieldRef;
                            // A link reference looks like "[link:Name]": the name runs from after
                            // the six-character tag to the last ']'. Example: "[link:Owner]" has
                            // its last ']' at 11, so Substring(6, 5) gives "Owner", whose Link
                            // table is then matched.
                            string linkTag = "[link:";
                            if (fieldRef != null && fieldRef.StartsWith(linkTag))
                            {
                                int lastBracket = fieldRef.LastIndexOf(']');
                                string fieldName = fieldRef.Substring(linkTag.Length, lastBracket - linkTag.Length);
                                ILinkMetaData linkMeta = tableMeta.Fields[fieldName].Link;
                                if (linkMeta != null)
                                {
                                    bool shouldRemove = moduleItems.Any(mi => mi.MatchesTableRef(linkMeta.LinkTableRef));
                                    if (shouldRemove)
                                    {
                                        removeControlKeys.Add(pair.Key);
                                    }
                                }
                            }
                        }
                        // Any referenced field that the table validates and whose validation list
                        // is missing causes removal.
                        if (tableMeta.ValidatedFields != null)
                        {
                            foreach (string fieldRef in fieldRefs)
                            {
                                if (tableMeta.ValidatedFields.TryGetValue(fieldRef, out IValidatedFieldMetaData validatedField))
                                {
                                    IValidationListDefinition validationList = metadataRetriever.GetMetadata<IValidationListDefinition>(validatedField.ValidatorRef);
                                    if (validationList == null)
                                        removeControlKeys.Add(pair.Key);
                                }
                            }
                        }
                        // A grid control is removed when its grid metadata is missing or the
                        // grid's table matches a module item.
                        GridControlMetaData grid = field as GridControlMetaData;
                        if (grid != null && !string.IsNullOrEmpty(grid.GridName))
                        {
                            IGridMetaDataBrief gridMeta = metadataRetriever.GetMetadata<MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData>(grid.GridName);
                            if (gridMeta == null || MetadataFilterUtils.MatchesTableRef(gridMeta.TableRef, moduleItems))
                            {
                                removeControlKeys.Add(pair.Key);
                            }
                        }
                    }
                }
            }
            // Each removed control is also taken out of every cell's ControlNames, so no cell
            // keeps pointing at a deleted control.
            foreach (string controlName in removeControlKeys)
            {
                metaData.Controls.Remove(controlName);
                foreach (FormCellMetaData cell in metaData.Cells)
                {
                    cell.ControlNames.Remove(controlName);
                }
            }
        }
    }

    /// <summary>
    /// Flags a validation list whose TableRef matches a business-object module item.
    /// </summary>
    class ValidationListFilter
        : TypedMetadataFilter<ValidationListDefinition, BusinessObjectTenantModuleItem>
    {
        protected override bool FilterInstance(ValidationListDefinition metaData, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            return moduleItems.Any(mi => mi.MatchesTableRef(metaData.TableRef));
        }
    }
}
