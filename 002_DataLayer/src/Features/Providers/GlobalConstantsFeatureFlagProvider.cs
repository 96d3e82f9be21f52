/*
 * Reads flags from the global constants visible to the session. A single lookup trims the key and
 * fetches the constant by that name. The full list keeps only constants whose type is "boolean",
 * compared without case. MakeFeatureFlag starts each flag as Invalid with the defaults and makes
 * it Valid only when the value parses as a boolean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CentralConfig.Contract;
using SaaS.Shared.Auth;

namespace DataLayer.Features.Providers
{
    public class GlobalConstantsFeatureFlagProvider : IFeatureFlagProvider
    {
        public GlobalConstantsFeatureFlagProvider(FeatureConfiguration config)
        {
        }

        public FeatureFlag GetUserFeature(string featureKey, ISessionContext sessionContext, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Undefined)
        {
            String key = featureKey.Trim();
            var globalConstant = GlobalConstants.getGlobalConstantByName(key, sessionContext);

            // A returned constant whose Name differs from the trimmed key counts as not found. In
            // that case the untrimmed featureKey is echoed back.
            if (globalConstant == null || globalConstant.Name != key)
            {
                return new FeatureFlag { Key = featureKey, Provider = nameof(GlobalConstantsFeatureFlagProvider), Quality = FeatureFlagResultQuality.NotFound, State = defaultState, Enabled = defaultValue };
            }

            return MakeFeatureFlag(globalConstant, defaultValue, defaultState);
        }

        public IList<FeatureFlag> GetAllUserFeatures(ISessionContext sessionContext, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Undefined)
        {
            return GlobalConstants.getAllGlobalConstants(sessionContext).Where(f => f.Type.ToLower() == "boolean")
                .Select(f => MakeFeatureFlag(f, defaultValue, defaultState))
                .ToList();
        }

        private FeatureFlag MakeFeatureFlag(GlobalConstant constant, bool defaultValue, UserFeatureState defaultState)
        {
            // GlobalContants only supports bools at this point.

            var flag = new FeatureFlag
            {
                Key = constant.Name,
                Provider = nameof(GlobalConstantsFeatureFlagProvider),
                Quality = FeatureFlagResultQuality.Invalid,
                State = defaultState,
                Enabled = defaultValue
            };

            // A non-boolean constant keeps Invalid quality with the default value and state.
            if (constant.Type.ToLower() != "boolean")
            {
                return flag;
            }

            // When the parse fails, TryParse sets Enabled to false, so an unparseable value gives
            // Invalid with Enabled false whatever defaultValue was.
            if (!Boolean.TryParse(constant.Value, out flag.Enabled))
            {
                return flag;
            }

            flag.Quality = FeatureFlagResultQuality.Valid;
            // True maps to ON and false maps to Undefined, not OFF. The parse ignores case, so
            // "True" and "true" both give ON.
            flag.State = flag.Enabled ? UserFeatureState.ON : UserFeatureState.Undefined;

            return flag;
        }
    }
}
