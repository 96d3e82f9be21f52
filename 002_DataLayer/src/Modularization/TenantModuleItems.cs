/*
 * Turns raw module item records into typed items and groups them by their exact runtime type for
 * lookup. The factory parses each record's ItemType into the enum and builds one of five item
 * classes. The dictionary keys groups by assembly-qualified type name, so lookups by type match
 * that exact class only. Enumerating the dictionary yields every item, group by group in key sort
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Modularization
{
    public class TenantModuleItemsDictionary : IEnumerable<TenantModuleItem>
    {
        /// <summary>
        /// Maps a type key to the items of exactly that type, with items in insertion order.
        /// </summary>
        readonly SortedList<string, List<TenantModuleItem>> itemsDict = new SortedList<string, List<TenantModuleItem>>();

        public TenantModuleItemsDictionary(IEnumerable<TenantModuleItem> items)
        {

            foreach (var item in items)
            {
                AddItem(item);
            }
        }

        public IEnumerable<TenantModuleItem> GetItemsByType(Type tenantModuleItemType)
        {
            var key = MakeKey(tenantModuleItemType);
            if (itemsDict.TryGetValue(key, out var items))
            {
                // Returns a copy so callers cannot change the stored list.
                return items.ToArray();
            }
            else
            {
                // A type with no items shares one empty array rather than allocating a new one.
                return emptyArray;
            }
        }

        void AddItem(TenantModuleItem item)
        {
            if (item == null)
            {
                // A null item fails the whole constructor, so a dictionary never holds nulls.
                throw new ArgumentNullException(nameof(item));
            }

            var key = MakeKey(item.GetType());
            if (!itemsDict.TryGetValue(key, out var items))
            {
                itemsDict[key] = items = new List<TenantModuleItem>();
            }

            items.Add(item);
        }

        private static string MakeKey(Type tenantModuleItemType)
        {
            // Keys on the exact type. An item of a class derived from
            // BusinessObjectTenantModuleItem would be stored under its own key and missed by
            // OfType of the base class.
            return tenantModuleItemType.AssemblyQualifiedName;
        }

        IEnumerable<TenantModuleItem> ToEnumerable()
        {
            // Flattens the groups in sorted key order, with each group's items in the order they
            // were added.
            return itemsDict.SelectMany(kvp => kvp.Value);
        }

        IEnumerator<TenantModuleItem> IEnumerable<TenantModuleItem>.GetEnumerator()
        {
            return ToEnumerable().GetEnumerator();
        }


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ToEnumerable().GetEnumerator();
        }

        readonly static TenantModuleItem[] emptyArray = { };
    }

    internal static class TenantModuleItemsDictionaryExtensions
    {
        public static IEnumerable<TModuleItem> OfType<TModuleItem>(this TenantModuleItemsDictionary itemDict)
            where TModuleItem : TenantModuleItem
        {
            // A null dictionary gives an empty sequence instead of throwing.
            if (itemDict != null)
            {
                return itemDict.GetItemsByType(typeof(TModuleItem)).Cast<TModuleItem>();
            }
            else
            {
                return new List<TModuleItem>();
            }
        }
    }

    public static class TenantModuleItemFactory
    {
        internal static IEnumerable<TenantModuleItem> CreateModuleItems(IEnumerable<TenantModuleItemRecord> moduleItemRecords)
        {
            var results = new List<TenantModuleItem>();
            // One item per record, in record order. The first bad record throws and no partial
            // list is returned.
            foreach (var record in moduleItemRecords)
            {
                results.Add(FetchModuleItem(record));
            }

            return results;
        }


        private static TenantModuleItem FetchModuleItem(TenantModuleItemRecord r)
        {
            var itemType = r.ItemType;

            // Enum.TryParse is case-sensitive here, so "workspace" fails and raises
            // ApplicationException. A numeric string parses even if no member has that value and
            // then falls to the default case.
            if (!Enum.TryParse<TenantModuleItemType>(itemType, out var moduleItemType))
            {
                throw new ApplicationException($"Invalid module type: {itemType}");
            }

            return CreateModuleItem(moduleItemType, r);
        }


        private static TenantModuleItem CreateModuleItem(TenantModuleItemType moduleItemType, TenantModuleItemRecord r)
        {
            switch (moduleItemType)
            {
                case TenantModuleItemType.BusinessObject:
                    // Only business object items carry IncludeSubtypes.
                    return new BusinessObjectTenantModuleItem
                    {
                        Name = r.Name,
                        ModuleName = r.ModuleName,
                        LicenseKey = r.LicenseKey,
                        IncludeSubtypes = r.IncludeSubtypes
                    };
                case TenantModuleItemType.Workspace:
                    return new WorkspaceTenantModuleItem
                    {
                        Name = r.Name,
                        ModuleName = r.ModuleName,
                        LicenseKey = r.LicenseKey
                    };
                case TenantModuleItemType.Dashboard:
                    return new DashboardTenantModuleItem
                    {
                        Name = r.Name,
                        ModuleName = r.ModuleName,
                        LicenseKey = r.LicenseKey
                    };
                case TenantModuleItemType.ChildTabPlugin:
                    return new ChildTabPluginModuleItem
                    {
                        Name = r.Name,
                        ModuleName = r.ModuleName,
                        LicenseKey = r.LicenseKey
                    };
                case TenantModuleItemType.HideRole:
                    return new HideRoleModuleItem
                    {
                        Name = r.Name,
                        ModuleName = r.ModuleName,
                        LicenseKey = r.LicenseKey
                    };
                default:
                    // Reached by a parsed enum value with no case above.
                    throw new NotSupportedException($"Module type not supported: {moduleItemType}");
            }
        }
    }
}
