/*
 * Hooks into metadata loading to drop or prune metadata that refers to objects belonging to the
 * tenant's module items. ShouldLoad runs pre-filters by id before loading, and AfterLoad runs
 * instance filters that either null out the loaded instance or strip properties from it. Module
 * items come from the handlers given to Initialize. They are cached per tenant, or per tenant and
 * role when license filtering applies, for five minutes. Until Initialize sets a handler, every
 * lookup yields no items. Public helpers reuse the same cached items to list disabled dashboards,
 * workspaces, child tab plugins, module names and license keys.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Revisions.R1;
using HEAT.Cache;
using HEAT.Cache.Configuration;

namespace DataLayer.Modularization
{
    public class ModuleMetaDataFilter : IMetaDataProcessor
    {
        public static readonly ModuleMetaDataFilter Instance = new ModuleMetaDataFilter();

        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Each cached items dictionary expires after five minutes, and the next lookup after that
        /// rebuilds it through the module records handler.
        /// </summary>
        private static readonly ICacheConfiguration _cacheConfig =
            new DefaultCacheConfiguration
            {
                Expiration = TimeSpan.FromMinutes(5)
            };

        /// <summary>
        /// Associations between a metadata type and its filters. Their order sets the order in
        /// which filters run, and an instance-level hit stops later filters.
        /// </summary>
        private readonly MetaDataFilterAssociation[] filters;

        /// <summary>
        /// Arguments are the session, whether license filtering applies, the role's bundle name and
        /// its allowed add-ons.
        /// </summary>
        private Func<ISessionContext, bool, string, List<string>, IEnumerable<TenantModuleItemRecord>> getModuleRecordsHandler;

        /// <summary>
        /// A null handler is treated the same as licensing being disabled.
        /// </summary>
        private Func<bool> _isLicensingEnabledHandler;

        private ModuleMetaDataFilter()
        {
            // One metadata type can collect filters from several entries, because matching follows
            // base types and interfaces. For TableMetaData, the relationship filter runs before
            // the validation field filter.
            filters = new[]
            {
                Handle<RoleWindowOptions>(new WorkspaceFilterByTypeName(),
                    new WorkspaceFilterByTableRef()),
                Handle<LayoutMetaData>(new LayoutChildTabsFilter()),
                Handle<TableMetaData>(new TableRelationshipFilter(), new TableValidationFieldFilter()),
                Handle<QuickActionMetaData>(new QuickActionFilterByTableRef()),
                Handle<UIActionActionMetaData>(new UIQuickActionFilter()),
                Handle<SearchAndLinkActionMetaData>(new SearchAndLinkActionFilter()),
                Handle<SearchAndUnlinkActionMetaData>(new SearchAndUnlinkActionFilter()),
                Handle<GscSearchAndLinkActionMetaData>(new GscSearchAndLinkActionFilter()),
                Handle<FormMetaData>(new FormControlFilter()),
                Handle<ValidationListDefinition>(new ValidationListFilter())
            };
        }

        /// <summary>
        /// Initialize the ModuleMetaDataFilter to retrieve modular objects and licensing information
        /// </summary>
        /// <param name="moduleRetrieveHandler"></param>
        /// <param name="isLicensingEnabledHandler"></param>
        public void Initialize(Func<ISessionContext, bool, string, List<string>, IEnumerable<TenantModuleItemRecord>> moduleRetrieveHandler,
                                Func<bool> isLicensingEnabledHandler)
        {
            // Replacing the handlers does not clear dictionaries already cached; they stay in use
            // until they expire.
            getModuleRecordsHandler = moduleRetrieveHandler;
            _isLicensingEnabledHandler = isLicensingEnabledHandler;
        }

        bool IMetaDataProcessor.ShouldLoad(MetaDataProcessorContext context)
        {
            // The pre-load check uses items without license filtering, so only module membership,
            // not the role's license, can block a load by id.
            var filtersForMetadata = GetFiltersForMetadata(context.MetaDataType);
            var tmDict = GetTenantModuleItems(context.Session, false);
            foreach (var filter in filtersForMetadata)
            {
                // Any single pre-filter that claims the id vetoes the load.
                if (filter.PreFilterInstance(context.Id, context.MetaDataType, tmDict))
                {
                    return false;
                }
            }

            return true;
        }

        void IMetaDataProcessor.AfterLoad(MetaDataProcessorContext context, IConnection outerConnection)
        {
            // Nothing was loaded, so there is nothing to filter.
            if (context.MetaDataInstance == null)
            {
                return;
            }

            var tmDict = GetTenantModuleItems(context.Session, false);
            FilterMetaData(context, tmDict);
        }

        private void FilterMetaData(MetaDataProcessorContext context, TenantModuleItemsDictionary itemsDict)
        {
            // Each filter first decides whether the whole instance goes. If not, it prunes
            // properties and the next filter runs on the pruned instance.
            foreach (var v in GetFiltersForMetadata(context.MetaDataType))
            {
                if (!v.FilterInstance(context.MetaDataInstance, itemsDict))
                {
                    v.FilterProperties(context.MetaDataInstance, itemsDict, context.Session);
                    continue;
                }

                // Clearing the instance makes the loader treat it as removed. The remaining
                // filters are skipped because there is nothing left to prune.
                context.MetaDataInstance = null;
                return;
            }
        }
        public void FilterRoleWindowOptions(IRoleWindowOptions roleWindowOptions, ISessionContext session)
        {
            // Builds a context outside the loader so role window options pass through the same
            // filters. Unlike AfterLoad, it asks for license-filtered items.
            var context = new MetaDataProcessorContext(roleWindowOptions.Id, roleWindowOptions.GetType(), roleWindowOptions, "Bradalin_def_role_desktops", session);
            var tmDict = GetTenantModuleItems(context.Session, true);
            FilterMetaData(context, tmDict);
        }

        [Obsolete("Use MakeCacheKey.")]
        public static string MakeCacheItemKey(string appId)
        {
            var key = new HeatCacheKey(HeatCacheItemType.MetaData, appId,
                typeof(ModuleMetaDataFilter).FullName, "TenantModuleList");
            return key.ToString();
        }

        public static HeatCacheKey MakeCacheKey(string appId, string roleName = null)
        {
            // Key namespaces are this type's full name, "TenantModuleList" and, when given, the
            // role. For example, appId "A" with role "Admin" gets a third namespace "Admin", while
            // no role gives a per-tenant key shared by all unlicensed lookups.
            var keyNamespaces = new List<string>
            {
                typeof(ModuleMetaDataFilter).FullName,
                "TenantModuleList"
            };

            // If no role name is provided, it means either we need record model without license filter, or we can not find relevant role name 
            if (!string.IsNullOrEmpty(roleName)) keyNamespaces.Add(roleName);

            var key = new HeatCacheKey(HeatCacheItemType.MetaData, appId, keyNamespaces.ToArray());

            return key;
        }

        public bool IsDisabledObject(string tableRef, ISessionContext sessionContext)
        {
            // An object counts as disabled when any business object module item matches it. An
            // empty reference is never disabled.
            if (string.IsNullOrEmpty(tableRef)) return false;

            return GetTenantModuleItems(sessionContext, true).OfType<BusinessObjectTenantModuleItem>().Any(mi => mi.MatchesTableRef(tableRef));
        }

        public IEnumerable<string> GetDisabledDashboards(ISessionContext sessionContext)
        {
            return GetTenantModuleItemNames<DashboardTenantModuleItem>(sessionContext);
        }

        public IEnumerable<string> GetDisabledWorkspace(ISessionContext sessionContext)
        {
            return GetTenantModuleItemNames<WorkspaceTenantModuleItem>(sessionContext);
        }

        public IEnumerable<string> GetDisabledChildTabPlugins(ISessionContext sessionContext)
        {
            return GetTenantModuleItemNames<ChildTabPluginModuleItem>(sessionContext);
        }



        private IEnumerable<string> GetTenantModuleItemNames<TModuleItem>(ISessionContext sessionContext) where TModuleItem : TenantModuleItem
        {
            // Matches the exact item type through the dictionary's type key and returns the item
            // names.
            return GetTenantModuleItems(sessionContext, true).OfType<TModuleItem>().Select(mi => mi.Name);
        }

        private IMetaDataFilter[] GetFiltersForMetadata(Type metaDataType)
        {
            var filters = new List<IMetaDataFilter>();
            // Scans every association, not just the first match, and concatenates their filters in
            // declaration order.
            foreach (var f in this.filters)
            {
                if (TypeMatches(metaDataType, f.MetaDataType))
                {
                    filters.AddRange(f.Filters);
                }
            }

            return filters.ToArray();
        }

        // Gets a value indicating whether sourceType derifves from matchType (directly or indirectly)  
        private static bool TypeMatches(Type sourceType, Type matchType)
        {
            var type = sourceType;
            // Walks the base type chain up to, but not including, object. At each level it checks
            // for equality, then recurses into that type's interfaces. Interfaces have no base
            // type, so the recursion ends there. For example, a type whose base class implements
            // the matched interface returns true.
            while (type != null && type != typeof(object))
            {
                if (type == matchType || type.GetInterfaces().Any(t => TypeMatches(t, matchType)))
                {
                    return true;
                }

                type = type.BaseType;
            }

            return false;
        }


        private TenantModuleItemsDictionary GetTenantModuleItems(ISessionContext sessionContext, bool applyLicenseFiltering)
        {
            var appId = sessionContext.ApplicationID();
            // Without an application id the result is an empty dictionary, and it is not cached.
            if (string.IsNullOrEmpty(appId))
            {
                // not yet initiated
                return new TenantModuleItemsDictionary(new TenantModuleItem[] { });
            }

            // prior to login or when running from system authority, the CurrentRole is empty and not yet licensed
            if (string.IsNullOrEmpty(sessionContext.CurrentRole()))
            {
                // With no current role there is no role policy to read, so the unlicensed items
                // are used.
                applyLicenseFiltering = false;
            }
            // determine if the licensing is enabled for the given tenant
            else if (_isLicensingEnabledHandler == null || _isLicensingEnabledHandler.Invoke() == false)
            {
                // License filtering is requested but turned off here whenever licensing is not
                // enabled. The caller's flag only takes effect when both a role and licensing are
                // present.
                applyLicenseFiltering = false;
            }

            // The key must follow the flag that is finally chosen, so licensed and unlicensed item
            // sets never share a cache entry.
            var key = applyLicenseFiltering ? MakeCacheKey(appId, sessionContext.CurrentRole()) : MakeCacheKey(appId);
            var items = HeatCacheController.Cache.GetValue<TenantModuleItemsDictionary>(key);
            if (items == null)
            {
                // On a cache miss the items are rebuilt from the handler and stored with the
                // five-minute expiry.
                items = CreateTenantModuleItemss(sessionContext, applyLicenseFiltering);

                if (items != null)
                {
                    HeatCacheController.Cache.Insert(key, items, _cacheConfig);
                }
            }

            return items;

        }

        private TenantModuleItemsDictionary CreateTenantModuleItemss(ISessionContext sessionContext, bool applyLicenseFiltering)
        {
            // A record with an unknown item type makes the factory throw, so the exception reaches
            // the caller and nothing is cached.
            return new TenantModuleItemsDictionary(
                TenantModuleItemFactory.CreateModuleItems(
                    GetModuleItemRecords(sessionContext, applyLicenseFiltering)));
        }

        public IEnumerable<string> GetDisabledModuleNames(ISessionContext sessionContext)
        {
            var disabledModuleNames = new List<string>();
            var tmDictionary = GetTenantModuleItems(sessionContext, true);
            if (tmDictionary != null)
            {
                // Module names repeat across items, so Distinct keeps one entry per module.
                disabledModuleNames.AddRange(tmDictionary.Select(item => item.ModuleName).Distinct());
            }

            return disabledModuleNames;
        }

        public IEnumerable<string> GetDisabledModuleLicenseKeys(ISessionContext sessionContext)
        {
            var disabledModuleLicenseKeys = new List<string>();
            var tmDictionary = GetTenantModuleItems(sessionContext, true);
            if (tmDictionary != null)
            {
                // Items without a license key are left out before de-duplicating.
                disabledModuleLicenseKeys.AddRange(tmDictionary.Where(item=>item.LicenseKey!=null).Select(item => item.LicenseKey).Distinct());
            }

            return disabledModuleLicenseKeys;
        }

        private IEnumerable<TenantModuleItemRecord> GetModuleItemRecords(ISessionContext sessionContext, bool applyLicenseFiltering)
        {
            var results = new List<TenantModuleItemRecord>();
            if (getModuleRecordsHandler == null)
            {
                // Without a handler from Initialize there are no records to read.
                return results;
            }
            string bundleName = string.Empty;
            List<string> addOns = new List<string>();
            if (applyLicenseFiltering)
            {
                // prior to login or when running from system authority, the CurrentRole is empty and not licensed
                var rolePolicyMetaData = Meta.Readonly.Get<IRolePolicyMetaData>(sessionContext.CurrentRole(), sessionContext);
                if (rolePolicyMetaData != null)
                {
                    if (rolePolicyMetaData.Policy is AccessPolicyDefinition policyObj)
                    {
                        bundleName = policyObj.BundleName;
                        // A null add-on list becomes empty, so the handler never receives null.
                        // When filtering is off, an empty bundle name and an empty list are
                        // passed.
                        addOns = policyObj.AllowedAddOns ?? new List<string>();
                    }
                }
            }

            results.AddRange(getModuleRecordsHandler.Invoke(sessionContext, applyLicenseFiltering, bundleName, addOns));
            return results;
        }

        /// <summary>
        /// Insert, update and delete need no filtering, so these hooks do nothing.
        /// </summary>
        void IMetaDataProcessor.AfterInsert(MetaDataProcessorContext context, IConnection outerConnection)
        {
        }

        void IMetaDataProcessor.AfterUpdate(MetaDataProcessorContext context, IConnection outerConnection)
        {
        }

        void IMetaDataProcessor.AfterDelete(MetaDataProcessorContext context, IConnection outerConnection)
        {
        }

        /// <summary>
        /// The generic constraint ties every filter in one entry to the same metadata type at
        /// compile time.
        /// </summary>
        private static MetaDataFilterAssociation Handle<TMetaType>(params IConstrainedMetaDataFilter<TMetaType>[] filters) where TMetaType : class
        {
            return MetaDataFilterAssociation.Create(filters);
        }

        private class MetaDataFilterAssociation
        {
            public readonly Type MetaDataType;
            public readonly IMetaDataFilter[] Filters;

            private MetaDataFilterAssociation(Type metaDataType, params IMetaDataFilter[] filter)
            {
                MetaDataType = metaDataType;
                Filters = filter;
            }

            public static MetaDataFilterAssociation Create<TMetaType>(params IConstrainedMetaDataFilter<TMetaType>[] filters) where TMetaType : class
            {
                var metaDataType = typeof(TMetaType);
                // This relies on array covariance, so storing a filter of another element type
                // into Filters would throw ArrayTypeMismatchException.
                IMetaDataFilter[] metaDataFilters = filters;
                return new MetaDataFilterAssociation(metaDataType, metaDataFilters);
            }
        }
    }
}
