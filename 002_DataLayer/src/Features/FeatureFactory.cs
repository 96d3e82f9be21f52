/*
 * Picks the feature-flag provider class from configuration and creates providers and services from
 * it. When no instance has been assigned, the first read of Instance lazily builds a default from
 * the app setting "FeatureFlagConnection". The provider class is found by lower-cased provider
 * name, and an unknown name falls back to DefaultFeatureFlagProvider.
 */
using System;
using System.Collections.Generic;
using DataLayer.Features.Providers;

namespace DataLayer.Features
{
    public class FeatureFactory
    {
        private static FeatureFactory _instance;

        public static FeatureFactory Instance
        {
            // An assigned instance wins. Assigning null returns to the lazily built default.
            get { return _instance ?? DefaultInstance.Value; }
            set { _instance = value; }
        }

        private static readonly Lazy<FeatureFactory> DefaultInstance = new Lazy<FeatureFactory>(() =>
        {
            FeatureConfiguration featureConfig =
                FeatureConfiguration.FromConnectionString(
                     System.Configuration.ConfigurationManager.AppSettings["FeatureFlagConnection"]);

            return new FeatureFactory(featureConfig);
        });


        public Type ProviderType
        {
            get { return _providerType; }
        }

        public String FeaturePrefix { get; }

        public IDictionary<String, String> Parameters { get; }

        public FeatureConfiguration Configuration { get; }

        private static IDictionary<string, Type> ProviderTypes =
            new Dictionary<string, Type>(){
                    { "disabled" , typeof(DefaultFeatureFlagProvider) },
                    { "globalconstants", typeof( GlobalConstantsFeatureFlagProvider )},
                    { "centralconfig", typeof ( CentralConfigFeatureFlagProvider )}
                };

        private Type _providerType;

        public FeatureFactory(FeatureConfiguration config)
        {
            Configuration = config;

            // For example, the default "CentralConfig" becomes "centralconfig" and selects
            // CentralConfigFeatureFlagProvider.
            if ( !ProviderTypes.TryGetValue(Configuration.ProviderName.ToLower(), out _providerType))
            {
                _providerType = typeof(DefaultFeatureFlagProvider);
            }

            // Copied into a new dictionary, so later edits to Configuration.Parameters do not
            // appear here.
            Parameters = new Dictionary<string, string>(Configuration.Parameters);

            FeaturePrefix = Configuration.FeaturePrefix;
        }

        public FeatureFlagService NewService(ISessionContext sessionContext)
        {
            // The service prepends FeaturePrefix to every key it looks up.
            return new FeatureFlagService(sessionContext, NewProvider()) { Prefix = FeaturePrefix };
        }
        public IFeatureFlagProvider NewProvider()
        {
            // Each call builds a new provider through its constructor that takes one
            // FeatureConfiguration. Every mapped type has such a constructor.
            return (IFeatureFlagProvider)Activator.CreateInstance(ProviderType, Configuration);
        }

    }
}
