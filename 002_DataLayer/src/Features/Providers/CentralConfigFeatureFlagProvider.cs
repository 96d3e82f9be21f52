/*
 * Answers feature lookups from the central config service's feature list for the session's
 * application and login. A single lookup fetches the whole list and takes the first entry whose
 * name matches exactly. If none matches, it returns NotFound with the caller's defaults.
 * MakeFeatureFlag turns each service state into Enabled and Quality.
 */
using System.Collections.Generic;
using System.Linq;
using CentralConfig.Contract;
using SaaS.Shared.Auth;
using ServiceManager.Service.Common;

namespace DataLayer.Features.Providers
{
    public class CentralConfigFeatureFlagProvider : IFeatureFlagProvider
    {
        private readonly IConfigServiceAPI _configService;

        public CentralConfigFeatureFlagProvider(FeatureConfiguration config, IConfigServiceAPI configService)
        {
            // A null service is resolved from ServiceFactory. The one-argument constructor, which
            // FeatureFactory uses, always passes null. The config is not used.
            _configService = configService ?? ServiceFactory.GetService<IConfigServiceAPI>();
        }

        public CentralConfigFeatureFlagProvider(FeatureConfiguration config) : this(config, null)
        {
        }
        public FeatureFlag GetUserFeature(string featureKey, ISessionContext sessionContext, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Undefined)
        {
            // The list is fetched again on every call. The name test is case-sensitive.
            var feature = _configService.GetUserFeatures(sessionContext.ApplicationID(), sessionContext.LoginID()).FirstOrDefault(f => f.FeatureName == featureKey);

            return feature != null
                ? MakeFeatureFlag(feature, defaultValue)
                : new FeatureFlag { Key = featureKey, Provider = nameof(CentralConfigFeatureFlagProvider), Quality=FeatureFlagResultQuality.NotFound, State = defaultState, Enabled = defaultValue };
        }

        public IList<FeatureFlag> GetAllUserFeatures(ISessionContext sessionContext, bool defaultValue = false, UserFeatureState defaultState = UserFeatureState.Undefined)
        {
            // defaultState is not used here. defaultValue matters only for states the switch does
            // not recognise.
            return _configService.GetUserFeatures(sessionContext.ApplicationID(), sessionContext.LoginID())
                .Select(f=> MakeFeatureFlag(f,defaultValue))
                .ToList();    
        }

        private FeatureFlag MakeFeatureFlag(FeatureForUser feature, bool defaultValue)
        {
            var flag =  new FeatureFlag { Key = feature.FeatureName,
                Provider = nameof(CentralConfigFeatureFlagProvider),
                Quality = FeatureFlagResultQuality.Valid,
                State = feature.state
            };

            // ON and SystemONOnlyForThisUserOFFPrecedence enable the flag, and Undefined and OFF
            // disable it. Any other state keeps its raw value, is marked Invalid and takes
            // defaultValue.
            switch (flag.State)
            {
                case UserFeatureState.ON:
                    flag.Enabled = true;
                    break;
                case UserFeatureState.Undefined:
                    flag.Enabled = false;
                    break;
                case UserFeatureState.OFF:
                    flag.Enabled = false;
                    break;
                case UserFeatureState.SystemONOnlyForThisUserOFFPrecedence:
                    flag.Enabled = true;
                    break;
                default:
                    flag.Quality = FeatureFlagResultQuality.Invalid;
                    flag.Enabled = defaultValue;
                    break;
            }
            return flag;
        }
    }
}
