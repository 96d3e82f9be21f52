/*
 * Maps each external authentication type to a provider record class and builds records from the
 * property dictionaries an ISsoProviderSource returns. The static constructor registers the types
 * once, with Saml and SlmSaml sharing SamlProviderRecord. A lookup first tries the tenant's cache
 * entry and otherwise asks the source, whose dictionary must carry ProviderType to select the
 * class. Record members are then filled by name through FastMember accessors.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using FastMember;
using HEAT.Cache;
using HEAT.Legacy.Authentication.Sso;

namespace HEAT.Legacy.Authentication.Sso
{
    /// <summary>
    /// Provider record and record accessors mapping
    /// </summary>
    public static class ProviderRecord
    {
        private static readonly ConcurrentDictionary<string, object> tenantSyncObject;

        /// <summary>
        /// Initializes the <see cref="ProviderRecord"/> class.
        /// </summary>
        static ProviderRecord()
        {
            tenantSyncObject = new ConcurrentDictionary<string, object>();

            ProviderRecordMapping.RegisterRecordType<LdapProviderRecord>(ExternalAuthenticationType.Ldap);
            ProviderRecordMapping.RegisterRecordType<Saml.SamlProviderRecord>(ExternalAuthenticationType.Saml);
            ProviderRecordMapping.RegisterRecordType<Saml.SamlProviderRecord>(ExternalAuthenticationType.SlmSaml);
            ProviderRecordMapping.RegisterRecordType<OpenId.OpenIdProviderRecord>(ExternalAuthenticationType.OpenId);
            ProviderRecordMapping.RegisterRecordType<Oidc.OidcProviderRecord>(ExternalAuthenticationType.Oidc);
        }

        /// <summary>
        /// Searches Authentication Provider info by name, uses cache if <paramref name="useCache"/>
        /// is true and cached record exists.
        /// </summary>        
        public static SsoProviderRecord GetProviderRecord
            (string providerName, ISsoProviderSource source, bool useCache = true, bool errorIfNoProvider = false)
        {
            var provider = GetProviderRecordOrNull(providerName, source, useCache);
            // An empty name gives null, and a null result throws here only when errorIfNoProvider
            // is set.
            if (provider == null && errorIfNoProvider)
            {
                throw new InvalidOperationException($"Authentication provider '{providerName}' was not found.");
            }

            return provider;
        }

        private static SsoProviderRecord GetProviderRecordOrNull(string providerName, ISsoProviderSource source, bool useCache)
        {
            if (string.IsNullOrEmpty(providerName))
            {
                return null;
            }

            Func<string, SsoProviderRecord> getProvider = (name) => ProviderRecordMapping.GetProviderRecord(name, source);
            if (useCache)
            {
                // The key is specific to both the tenant and the provider name. A cache miss reads
                // from the source, and that result is not written back to the cache here.
                var providerListCacheKey = new HeatCacheKey(HeatCacheItemType.AuthenticationProvider, source.TenantId,
                      new[] { "Bradalin_AuthenticationProvider#", providerName });
                var cacheResult = HeatCacheController.Cache.GetValue<SsoProviderRecord>(providerListCacheKey);
                return cacheResult ?? getProvider(providerName);
            }
            else
            {
                return getProvider(providerName);
            }
        }

        private static HeatCacheKey CreateProviderListCacheKey(string tenantId)
        {
            // Tenant-wide key for the provider list, kept apart from the per-provider keys by its
            // "List" part.
            return new HeatCacheKey(HeatCacheItemType.AuthenticationProvider, tenantId,
                  new[] { "Bradalin_AuthenticationProvider#", "List" });
        }

        internal static ProviderDescriptor GetProviderDescriptor(ExternalAuthenticationType providerType)
        {
            ProviderDescriptor desc;
            if (!ProviderRecordMapping.ProviderDescriptorMap.TryGetValue(providerType, out desc))
            {
                throw new InvalidOperationException(
                    $"Provider record type is not registered for {providerType}");
            }

            return desc;
        }

        internal static IEnumerable<ProviderDescriptor> GetRecordAccessors()
        {
            return ProviderRecordMapping.ProviderDescriptorMap.Values;
        }
    }

    internal static class ProviderRecordMapping
    {
        /// <summary>
        /// Filled by the RegisterRecordType calls in ProviderRecord's static constructor and read
        /// afterwards by every lookup.
        /// </summary>
        internal static Dictionary<ExternalAuthenticationType, ProviderDescriptor> ProviderDescriptorMap = new Dictionary<ExternalAuthenticationType, ProviderDescriptor>();

        /// <summary>
        /// Records the class, its FastMember accessor and a name-to-type map of its members.
        /// Registering the same authentication type twice throws, because Add refuses a duplicate
        /// key.
        /// </summary>
        public static void RegisterRecordType<TContract>(ExternalAuthenticationType authType)
        {
            var desc = new ProviderDescriptor();
            desc.Type = typeof(TContract);
            desc.Accessor = TypeAccessor.Create(desc.Type);
            desc.Members = desc.Accessor.GetMembers().ToDictionary(m => m.Name, m => m.Type);
            ProviderDescriptorMap.Add(authType, desc);
        }

        public static SsoProviderRecord GetProviderRecord(string providerName, ISsoProviderSource source)
        {
            var dict = source.GetSsoProviderProps(providerName);
            // ProviderType may arrive as a number or as a numeric string, since Convert.ToInt32
            // accepts both. A dictionary without the key throws KeyNotFoundException.
            return CreateRecordFromDictionary((ExternalAuthenticationType)Convert.ToInt32(dict["ProviderType"]), dict);
        }

        /// <summary>
        /// Creates an instance of the registered class and copies each member whose name appears in
        /// the dictionary. Members with no matching key keep their defaults and null values are
        /// skipped. Any other value must already have the member's type.
        /// </summary>
        private static SsoProviderRecord CreateRecordFromDictionary(
            ExternalAuthenticationType providerType, IDictionary<string, object> dict)
        {
            ProviderDescriptor desc;
            if (!ProviderDescriptorMap.TryGetValue(providerType, out desc))
            {
                throw new InvalidOperationException(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "SSO provider record is not registered: {0}", providerType));
            }

            var accessor = desc.Accessor;
            var instance = Activator.CreateInstance(desc.Type);
            foreach (var pair in desc.Members)
            {
                var name = pair.Key;
                var type = pair.Value;
                object value;
                if (dict.TryGetValue(name, out value))
                {
                    bool assign = value != null;
                    // Enum members are parsed from the value's string form, so either a member
                    // name or a number such as 2 works. An empty string is skipped, and an unknown
                    // name throws.
                    if (assign && type.IsEnum)
                    {
                        var strValue = Convert.ToString(value);
                        assign = strValue.Length > 0;
                        if (assign)
                            value = Enum.Parse(type, strValue);
                    }

                    if (assign)
                        accessor[instance, name] = value;
                }
            }

            return (SsoProviderRecord)instance;
        }
    }

    /// <summary>
    /// Reflection data cached for one registered record class.
    /// </summary>
    internal class ProviderDescriptor
    {
        public Type Type;
        public TypeAccessor Accessor;
        public Dictionary<string, Type> Members;
    }
}
