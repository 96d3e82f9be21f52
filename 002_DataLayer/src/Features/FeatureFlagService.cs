/*
 * Ties one session to one provider. Feature prepends Prefix to the key before asking the provider.
 * AllFeatures returns the provider's list for the session and applies no prefix and no defaults.
 */
using CentralConfig.Contract;
using SaaS.Shared.Auth;
using System;
using System.Collections.Generic;

namespace DataLayer.Features
{
    public class FeatureFlagService : IFeatureFlagService
    {

        public ISessionContext SessionContext { get; }

        public IFeatureFlagProvider Provider { get; }

        public String Prefix;

        public FeatureFlagService(ISessionContext sessionContext, IFeatureFlagProvider featureFlagProvider)
        {
            SessionContext = sessionContext;
            Provider = featureFlagProvider;
        }

        public FeatureFlag Feature(String featureKey, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Undefined)
        {
            // For example, Prefix "Beta_" with key "Search" asks for "Beta_Search". A null Prefix
            // adds nothing.
            return Provider.GetUserFeature(Prefix + featureKey, SessionContext, defaultValue, defaultState);
        }

        public IEnumerable<FeatureFlag> AllFeatures()
        {
            return Provider.GetAllUserFeatures(SessionContext);
        }
    }
}
