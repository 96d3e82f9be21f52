/*
 * Result of one feature lookup: the key, the provider that answered, the result quality, the state
 * and the effective on or off value.
 */
using System;
using CentralConfig.Contract;

namespace DataLayer.Features
{
    [Serializable]
    public class FeatureFlag
    {
        public string Key;
        public string Provider;
        public FeatureFlagResultQuality Quality;
        public UserFeatureState State;
        public bool Enabled;
    }
}
