/*
 * Combines several metadata providers behind one IMetadataProvider. Get, Insert, Update and Delete
 * first translate the type through ProviderType. Requests go to the providers that declare the
 * type through ISupportedMetadataTypes or, when none does, to the providers that declare no types
 * at all. Reads return the first provider's hit, and writes go to every chosen provider and gather
 * their results. Commit runs each distinct transactional updater in turn and passes
 * ValidatorSqlSchemaState from one to the next. The accessor and updater hold only the container
 * and that property, and each GetAccessor or GetUpdater call makes a new one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SaaS.Shared;

namespace SaaS.StandardizedMetadata
{
    public class MetadataProvidersContainer : IMetadataProvider
    {
        /// <summary>
        /// Providers are kept in the order they were added, and that order decides which provider
        /// answers a read first.
        /// </summary>
        private readonly List<IMetadataProvider> _providers = new List<IMetadataProvider>();

        public IEnumerable<IMetadataProvider> Providers => _providers;

        public void AddProvider(IMetadataProvider provider)
        {
            // Null is ignored. Duplicates are not checked, so a provider added twice is consulted
            // twice.
            if (provider != null)
            {
                _providers.Add(provider);
            }
        }

        public IEnumerable<IMetadataProvider> ActiveProviders()
        {
            // A provider that declares types counts as active only when it declares at least one;
            // a provider without ISupportedMetadataTypes is always active.
            return _providers.Where(p => !(p is ISupportedMetadataTypes) || ((ISupportedMetadataTypes)p).SupportedMetadataTypes().Any());
        }

        // the change log (and so an exported package) names some definitions by the data layer's types, the metadata
        // providers by their own: the same definitions
        private static readonly Dictionary<MetadataType, MetadataType> ProviderTypes = new Dictionary<MetadataType, MetadataType>
        {
            { MetadataType.Object, MetadataType.BusinessObject },
            { MetadataType.Table, MetadataType.BusinessObject },
            { MetadataType.SequenceNumber, MetadataType.Counter },
            { MetadataType.Form, MetadataType.TaskForm },
            { MetadataType.RolePolicy, MetadataType.Permission },
            { MetadataType.RoleData, MetadataType.Role },
            { MetadataType.PickListData, MetadataType.PickList },
            { MetadataType.ValidationList, MetadataType.TaskPickList },
            { MetadataType.Workflow, MetadataType.WorkflowType }
        };

        /// <summary>The type a provider knows the definitions of <paramref name="metadataType"/> by.</summary>
        public MetadataType ProviderType(MetadataType metadataType)
        {
            MetadataType providerType;
            var supported = _providers.Any(p => (p as ISupportedMetadataTypes)?.SupportedMetadataTypes().Contains(metadataType) == true);
            // The alias from ProviderTypes is used only when no provider declares the requested
            // type itself. For example, Table becomes BusinessObject unless some provider lists
            // Table.
            return !supported && ProviderTypes.TryGetValue(metadataType, out providerType) ? providerType : metadataType;
        }

        public IEnumerable<IMetadataProvider> ProvidersFor(MetadataType metadataType)
        {
            // Providers without a type list are the fallback only when no provider lists the type.
            // With A listing Role and B listing nothing, Role goes to A alone and PickList goes to
            // B.
            var typed = _providers.Where(p => (p as ISupportedMetadataTypes)?.SupportedMetadataTypes().Contains(metadataType) == true).ToList();
            return typed.Count > 0 ? typed : _providers.Where(p => !(p is ISupportedMetadataTypes));
        }

        public IMetadataAccess GetAccessor()
        {
            return new ContainerAccess(this);
        }

        public IMetadataUpdate GetUpdater()
        {
            return new ContainerUpdate(this);
        }

        private sealed class ContainerAccess : IMetadataAccess
        {
            private readonly MetadataProvidersContainer _container;

            public ContainerAccess(MetadataProvidersContainer container)
            {
                _container = container;
            }

            public bool InMemoryValidator
            {
                // The getter is true when any active provider's accessor reports true, and the
                // setter writes the value to every active provider's accessor.
                get => _container.ActiveProviders().Any(p => p.GetAccessor().InMemoryValidator);
                set => _container.ActiveProviders().ToList().ForEach(p => p.GetAccessor().InMemoryValidator = value);
            }

            /// <summary>
            /// Held on this accessor only; the providers' accessors never receive it.
            /// </summary>
            public object ValidatorSqlSchemaState { get; set; }

            public Option<XElement> Get(MetadataType metadataType, string id)
            {
                // The type is translated once, and the translated type is what the providers
                // receive.
                metadataType = _container.ProviderType(metadataType);
                foreach (var provider in _container.ProvidersFor(metadataType))
                {
                    var result = provider.GetAccessor().Get(metadataType, id);
                    // Providers are asked in order and the first result with a value wins. A null
                    // result counts as a miss, and no hit gives Nothing.
                    if (result != null && result.HasValue)
                    {
                        return result;
                    }
                }

                return new Nothing<XElement>();
            }

            /// <summary>
            /// Accessors are grouped by their runtime type and only the first of each type is
            /// enumerated; a null from GetAll counts as empty.
            /// </summary>
            public IEnumerable<Option<XElement>> GetAll()
            {
                // the stored value, expression and prompt providers read through an accessor of the metadata provider's type: its definitions once
                return _container.ActiveProviders().Select(p => p.GetAccessor()).GroupBy(a => a.GetType()).Select(g => g.First())
                    .SelectMany(a => a.GetAll() ?? Enumerable.Empty<Option<XElement>>());
            }

            public string Path(MetadataType metadataType, string id)
            {
                // Unlike Get, this does not translate the type. It returns the first non-empty
                // path from the chosen providers, or null.
                return _container.ProvidersFor(metadataType).Select(p => p.GetAccessor().Path(metadataType, id)).FirstOrDefault(p => !string.IsNullOrEmpty(p));
            }

            public MetadataDefinition Definition(MetadataType metadataType, string id)
            {
                // Does not translate the type; returns the first non-null definition from the
                // chosen providers, or null.
                return _container.ProvidersFor(metadataType).Select(p => p.GetAccessor().Definition(metadataType, id)).FirstOrDefault(d => d != null);
            }

            public Option<XElement> GetField(string tableRef, string fieldRef)
            {
                // Fields are looked up through the providers chosen for BusinessObjectField, and
                // the first hit wins.
                foreach (var provider in _container.ProvidersFor(MetadataType.BusinessObjectField))
                {
                    var result = provider.GetAccessor().GetField(tableRef, fieldRef);
                    if (result != null && result.HasValue)
                    {
                        return result;
                    }
                }

                return new Nothing<XElement>();
            }
        }

        private sealed class ContainerUpdate : ITransactionalMetadataUpdate
        {
            private readonly MetadataProvidersContainer _container;

            public ContainerUpdate(MetadataProvidersContainer container)
            {
                _container = container;
            }

            public bool InMemoryValidator
            {
                get => _container.ActiveProviders().Any(p => p.GetUpdater().InMemoryValidator);
                set => _container.ActiveProviders().ToList().ForEach(p => p.GetUpdater().InMemoryValidator = value);
            }

            public object ValidatorSqlSchemaState { get; set; }

            public IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement definition)
            {
                metadataType = _container.ProviderType(metadataType);
                // Every chosen provider receives the change. ToList gathers the results at once,
                // so the writes happen here rather than when the caller enumerates.
                return _container.ProvidersFor(metadataType).SelectMany(p => p.GetUpdater().Insert(metadataType, definition)).ToList();
            }

            public IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement definition)
            {
                metadataType = _container.ProviderType(metadataType);
                return _container.ProvidersFor(metadataType).SelectMany(p => p.GetUpdater().Update(metadataType, definition)).ToList();
            }

            public IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id)
            {
                metadataType = _container.ProviderType(metadataType);
                return _container.ProvidersFor(metadataType).SelectMany(p => p.GetUpdater().Delete(metadataType, id)).ToList();
            }

            // the providers whose updaters hold their changes until the patch commits them (dashboards and their parts, ...)
            public IEnumerable<TransactionalResult> Commit()
            {
                var results = new List<TransactionalResult>();
                // Distinct removes repeats of the same updater, so each one is committed once, in
                // provider order.
                foreach (var updater in _container.ActiveProviders().Select(p => p.GetUpdater()).OfType<ITransactionalMetadataUpdate>().Distinct())
                {
                    // The schema state is handed to each updater before its commit and read back
                    // afterwards. Each commit therefore sees the state the previous one left, and
                    // the container ends with the last updater's value.
                    updater.ValidatorSqlSchemaState = ValidatorSqlSchemaState;
                    results.AddRange(updater.Commit());
                    ValidatorSqlSchemaState = updater.ValidatorSqlSchemaState;
                }

                return results;
            }
        }
    }
}
