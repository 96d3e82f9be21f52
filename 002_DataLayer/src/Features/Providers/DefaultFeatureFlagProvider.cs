/*
 * Used when flags are disabled or the provider name is unknown. It ignores configuration and
 * session. Every lookup returns NotFound with the caller's default value and state, and the full
 * list is always empty.
 */
using System.Collections.Generic;
using CentralConfig.Contract;
using SaaS.Shared.Auth;

namespace DataLayer.Features.Providers
{
    public class DefaultFeatureFlagProvider : IFeatureFlagProvider
    {
        public DefaultFeatureFlagProvider(FeatureConfiguration config)
        {
        }

        public FeatureFlag GetUserFeature(string featureKey, ISessionContext sessionContext, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Undefined)
        {
            // The key comes back as given, including any prefix the service added.
            return new FeatureFlag { Key = featureKey, Provider=nameof(DefaultFeatureFlagProvider), Quality = FeatureFlagResultQuality.NotFound, State = defaultState, Enabled = defaultValue };
        }

        public IList<FeatureFlag> GetAllUserFeatures(ISessionContext sessionContext, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Undefined)
        {
            // A new empty list is returned on each call.
            return new List<FeatureFlag>();
        }
    }
}
