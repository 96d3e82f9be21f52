/*
 * Contract that resolves one feature flag by key, or every flag, for a session context; each call
 * takes an optional default value (false) and default state (Unknown).
 */
using CentralConfig.Contract;
using System.Collections.Generic;

namespace DataLayer.Features
{
    public interface IFeatureFlagProvider
    {
        FeatureFlag GetUserFeature(string featureKey, ISessionContext sessionContext, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Unknown);

        IList<FeatureFlag> GetAllUserFeatures(ISessionContext sessionContext, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Unknown);
    }
}
