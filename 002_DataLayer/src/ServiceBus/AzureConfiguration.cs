/*
 * Reads the AzureConfiguration section of the application config and exposes it through the static
 * AzureConfiguration class as topic names, field sets, object sync types and search settings. The
 * section classes map XML elements and attributes onto typed properties, and each collection class
 * is keyed by one attribute of its items. AzureConfiguration loads the section once in its static
 * constructor. It then builds the derived collections on first read and keeps them for the life of
 * the process. ReferencedTypes is filled only while ObjectSyncTypes is being built, so it stays
 * empty until ObjectSyncTypes has been read once.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace DataLayer.ServiceBus
{
    /// <summary>
    /// Root of the section, with three Service Bus sync elements and one search element; Search may
    /// be missing from the XML, which IsSearchEnabled detects.
    /// </summary>
    class AzureConfigurationSection : ConfigurationSection
    {
        [ConfigurationProperty("IdentitySync")]
        public ServiceBusElement IdentitySync
        {
            get { return (ServiceBusElement)this["IdentitySync"]; }
        }

        [ConfigurationProperty("ExternalLoginSync")]
        public ServiceBusElement ExternalLoginSync
        {
            get { return (ServiceBusElement) this["ExternalLoginSync"]; }
        }

        [ConfigurationProperty("ObjectSync")]
        public ServiceBusElement ObjectSync
        {
            get { return (ServiceBusElement) this["ObjectSync"]; }
        }

        [ConfigurationProperty("Search")]
        public SearchElement Search
        {
            get { return (SearchElement) this["Search"]; }
        }
    }

    /// <summary>
    /// One Service Bus topic and the object and field lists that go with it; the topic attribute is
    /// required.
    /// </summary>
    class ServiceBusElement : ConfigurationElement
    {
        [ConfigurationProperty("topic", IsRequired = true)]
        public string Topic
        {
            get { return (string)this["topic"]; }
        }

        [ConfigurationProperty("Objects")]
        [ConfigurationCollection(typeof (ObjectElement), AddItemName = "Object")]
        public ObjectCollection Objects
        {
            get { return this["Objects"] as ObjectCollection; }
        }

        [ConfigurationProperty("Fields")]
        [ConfigurationCollection(typeof(FieldElement), AddItemName = "Field")]
        public FieldCollection Fields
        {
            get { return this["Fields"] as FieldCollection; }
        }
    }

    /// <summary>
    /// Keyed by each object's type attribute; Add passes true to BaseAdd, so adding a second
    /// element with a key already present throws instead of replacing it.
    /// </summary>
    class ObjectCollection : ConfigurationElementCollection
    {
        public void Add(ObjectElement element)
        {
            BaseAdd(element, true);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ObjectElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ObjectElement) element).Type;
        }
    }

    /// <summary>
    /// Keyed by the name attribute, so each field name appears at most once per list.
    /// </summary>
    class FieldCollection : ConfigurationElementCollection
    {
        public void Add(FieldElement element)
        {
            BaseAdd(element, true);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new FieldElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((FieldElement)element).Name;
        }
    }

    /// <summary>
    /// Keyed by relationship, so one object can reference the same type under several relationships
    /// but cannot repeat a relationship name.
    /// </summary>
    class ReferencedObjectCollection: ConfigurationElementCollection
    {
        public void Add(ReferencedObjectElement element)
        {
            BaseAdd(element, true);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ReferencedObjectElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ReferencedObjectElement) element).Relationship;
        }
    }

    /// <summary>
    /// One synced object type; ObjectSyncTypes adds uniqueKey to the field map even when it is not
    /// listed under Fields.
    /// </summary>
    class ObjectElement : ConfigurationElement
    {
        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return (string) this["type"]; }
        }

        [ConfigurationProperty("unoType", IsRequired = true)]
        public string UnoType
        {
            get { return (string)this["unoType"]; }
        }

        [ConfigurationProperty("uniqueKey", IsRequired = true)]
        public string UniqueKey
        {
            get { return (string) this["uniqueKey"]; }
        }

        [ConfigurationProperty("Fields")]
        [ConfigurationCollection(typeof(FieldElement), AddItemName = "Field")]
        public FieldCollection Fields
        {
            get { return this["Fields"] as FieldCollection; }
        }

        [ConfigurationProperty("ReferencedObjects")]
        [ConfigurationCollection(typeof(ReferencedObjectElement), AddItemName = "ReferencedObject")]
        public ReferencedObjectCollection ReferencedObjects
        {
            get { return this["ReferencedObjects"] as ReferencedObjectCollection; }
        }
    }

    /// <summary>
    /// referenceContext is optional and ends up as RefContext on the copy that ObjectSyncTypes
    /// builds for this reference.
    /// </summary>
    class ReferencedObjectElement : ConfigurationElement
    {
        [ConfigurationProperty("relationship", IsRequired = true)]
        public string Relationship
        {
            get { return (string) this["relationship"]; }
        }

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return (string) this["type"]; }
        }

        [ConfigurationProperty("referenceContext", IsRequired = false)]
        public string ReferenceContext
        {
            get { return (string) this["referenceContext"]; }
        }
    }

    /// <summary>
    /// When unoName is null or empty, ObjectSyncTypes uses name in its place.
    /// </summary>
    class FieldElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get { return (string) this["name"]; }
        }

        [ConfigurationProperty("unoName", IsRequired = false)]
        public string UnoName
        {
            get { return (string) this["unoName"]; }
        }
    }

    /// <summary>
    /// adminKey is optional while nameSpace and queryKey are required.
    /// </summary>
    class SearchElement : ConfigurationElement
    {
        [ConfigurationProperty("nameSpace", IsRequired = true)]
        public string NameSpace
        {
            get { return (string) this["nameSpace"]; }
        }

        [ConfigurationProperty("adminKey", IsRequired = false)]
        public string AdminKey
        {
            get { return (string) this["adminKey"]; }
        }

        [ConfigurationProperty("queryKey", IsRequired = true)]
        public string QueryKey
        {
            get { return (string) this["queryKey"]; }
        }

        /// <summary>
        /// Index items use the element name "add" rather than a custom one.
        /// </summary>
        [ConfigurationProperty("Indexes")]
        [ConfigurationCollection(typeof(IndexElement), AddItemName = "add")]
        public IndexCollection Indexes
        {
            get { return this["Indexes"] as IndexCollection; }
        }
    }

    /// <summary>
    /// Keyed by typeRef, so each type maps to at most one index name.
    /// </summary>
    class IndexCollection : ConfigurationElementCollection
    {
        public void Add(IndexElement index)
        {
            BaseAdd(index, true);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new IndexElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((IndexElement) element).TypeRef;
        }
    }

    class IndexElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get { return (string) this["name"]; }
        }

        [ConfigurationProperty("typeRef", IsRequired = true)]
        public string TypeRef
        {
            get { return (string)this["typeRef"]; }
        }
    }

    static class AzureConfiguration
    {
        /// <summary>
        /// Read once by the static constructor; every getter below reads through it.
        /// </summary>
        private static readonly AzureConfigurationSection _configSection;
        private static Dictionary<string, string> _searchIndexes;
        private static HashSet<string> _identitySyncFields;
        private static HashSet<string> _externalLoginSyncFields;
        private static Dictionary<string, SyncObjectType> _objectSyncTypes;
        /// <summary>
        /// Guards only the building of ObjectSyncTypes; the other caches are filled without it.
        /// </summary>
        private static readonly object _objectSyncTypesLock = new object();
        private static HashSet<string> _searchTypes;
        private static HashSet<string> _referencedTypes;

        static AzureConfiguration()
        {
            _configSection = (AzureConfigurationSection) ConfigurationManager.GetSection("AzureConfiguration");
        }

        public static string IdentitySyncTopic
        {
            get { return _configSection.IdentitySync.Topic; }
        }

        public static HashSet<string> IdentitySyncFields
        {
            // Names of the listed fields, built on first read and reused after that.
            get { return _identitySyncFields ?? (_identitySyncFields = new HashSet<string>(_configSection.IdentitySync.Fields.Cast<FieldElement>().Select(r => r.Name))); }
        }

        public static HashSet<string> ExternalLoginSyncFields
        {
            get { return _externalLoginSyncFields ?? (_externalLoginSyncFields = new HashSet<string>(_configSection.ExternalLoginSync.Fields.Cast<FieldElement>().Select(r => r.Name))); }
        }

        public static string ObjectSyncTopic
        {
            get { return _configSection.ObjectSync.Topic; }
        }

        public static  HashSet<string> ReferencedTypes
        {
            // Filled as a side effect of building ObjectSyncTypes; it holds every referenced type,
            // including types that have no ObjectSync entry.
            get { return _referencedTypes ?? (_referencedTypes = new HashSet<string>()); }
        }

        public static Dictionary<string, SyncObjectType> ObjectSyncTypes
        {
            get {
                lock (_objectSyncTypesLock)
                {
                if (_objectSyncTypes == null)
                {
                    // Case-insensitive lookup, so two objects whose type attributes differ only in
                    // case make Add throw ArgumentException.
                    _objectSyncTypes = new Dictionary<string, SyncObjectType>(StringComparer.OrdinalIgnoreCase);
                    // Pass 1 creates one entry per object, so pass 3 can resolve references to
                    // objects that appear later in the config.
                    foreach (var objectElement in _configSection.ObjectSync.Objects.Cast<ObjectElement>())
                    {
                        _objectSyncTypes.Add(objectElement.Type,
                            new SyncObjectType
                            {
                                Type = objectElement.Type,
                                UnoType = objectElement.UnoType,
                                UniqueKey = objectElement.UniqueKey
                            });
                    }
                    // Pass 2 builds each field map. For example, uniqueKey "RecId" with one field
                    // "Status" whose unoName is "State" gives {Status→State, RecId→RecId}.
                    foreach (var objectElement in _configSection.ObjectSync.Objects.Cast<ObjectElement>())
                    {
                        var fields = objectElement.Fields.Cast<FieldElement>().ToDictionary(f => f.Name,
                            f => new SyncObjectType.SyncField
                            {
                                Name = f.Name,
                                UnoName = string.IsNullOrEmpty(f.UnoName) ? f.Name : f.UnoName
                            });
                        SyncObjectType.SyncField key;
                        // The unique key is always present in the map; if it is already listed,
                        // its configured unoName is kept.
                        if (!fields.TryGetValue(objectElement.UniqueKey, out key))
                            fields.Add(objectElement.UniqueKey, new SyncObjectType.SyncField
                            {
                                Name = objectElement.UniqueKey,
                                UnoName = objectElement.UniqueKey
                            });
                        SyncObjectType syncObject;
                        if (_objectSyncTypes.TryGetValue(objectElement.Type, out syncObject))
                        {
                            syncObject.Fields = fields;
                        }
                    }
                    // Pass 3 has to run after pass 2, because each reference copy takes the
                    // target's Fields, which pass 2 has just set.
                    foreach (var objectElement in _configSection.ObjectSync.Objects.Cast<ObjectElement>())
                    {
                        SyncObjectType syncObject;
                        if (_objectSyncTypes.TryGetValue(objectElement.Type, out syncObject))
                        {
                            syncObject.ReferencedObjects = new Dictionary<string, SyncObjectType>();
                            foreach (var referencedObjectElement in objectElement.ReferencedObjects.Cast<ReferencedObjectElement>())
                            {
                                // Recorded before the lookup, so unknown types still land in
                                // ReferencedTypes but get no ReferencedObjects entry.
                                ReferencedTypes.Add(referencedObjectElement.Type);
                                SyncObjectType referencedObject;
                                if (_objectSyncTypes.TryGetValue(referencedObjectElement.Type, out referencedObject))
                                {
                                    // A new object per reference, so each relationship keeps its
                                    // own RefContext. The Fields dictionary is the same instance
                                    // as the target's, and the target's own ReferencedObjects are
                                    // not carried over.
                                    var syncObjectType = new SyncObjectType
                                    {
                                        Type = referencedObject.Type,
                                        UnoType = referencedObject.UnoType,
                                        RefContext = referencedObjectElement.ReferenceContext,
                                        UniqueKey = referencedObject.UniqueKey,
                                        Fields = referencedObject.Fields
                                    };
                                    syncObject.ReferencedObjects.Add(referencedObjectElement.Relationship, syncObjectType);
                                }
                            }
                        }
                    }
                }
                return _objectSyncTypes;
                }
            }
        }

        public static bool IsSearchEnabled
        {
            // The framework supplies a default element even when Search is missing from the XML,
            // so IsPresent tells the two cases apart.
            get { return _configSection.Search != null && _configSection.Search.ElementInformation.IsPresent; }
        }

        public static string SearchNameSpace
        {
            get
            {
                return _configSection.Search.NameSpace;
            }
        }

        public static string SearchAdminKey
        {
            get
            {
                return _configSection.Search.AdminKey;
            }
        }

        public static string SearchQueryKey
        {
            get
            {
                return _configSection.Search.QueryKey;
            }
        }

        public static Dictionary<string, string> SearchIndexes
        {
            get
            {
                // Maps each typeRef to its index name, built on first read.
                return _searchIndexes ??
                         (_searchIndexes =
                             _configSection.Search.Indexes.Cast<IndexElement>().ToDictionary(i => i.TypeRef, i => i.Name));
            }
        }

        public static HashSet<string> SearchTypes
        {
            // Derived from SearchIndexes, so reading it also builds that map.
            get { return _searchTypes ?? (_searchTypes = new HashSet<string>(SearchIndexes.Keys)); }
        }
    }
}
