/*
 * Contract without a session parameter: returns one flag by key with the same defaults, or all
 * flags.
 */
using CentralConfig.Contract;
using System.Collections.Generic;

namespace DataLayer.Features
{
    public interface IFeatureFlagService
    {
        FeatureFlag Feature(string featureKey, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Unknown);

        IEnumerable<FeatureFlag> AllFeatures();
    }
}
