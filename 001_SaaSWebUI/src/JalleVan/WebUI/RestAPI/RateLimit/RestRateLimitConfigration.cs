/*
 * Reads the REST rate-limit settings from app settings through the injected configuration manager,
 * parsing them again on every property read. Missing or unparsable values fall back to 0 for the
 * two counts and to false for the enable flag.
 */
using JalleVan.Shared.Configuration;
using System;
using IRestRateLimitConfigration = SaaS.WebUI.RestAPI.RateLimit.IRestRateLimitConfigration;
using IConfigurationManagerWrapper = SaaS.Shared.Configuration.IConfigurationManager;

namespace JalleVan.WebUI.RestAPI.RateLimit
{
    public class RestRateLimitConfigration : IRestRateLimitConfigration
    {
        #region Keys Constants
        // Web.Config app level settings
        private const string MaxApiCounterPerSessionKey = "MaxApiCounterPerSession";

        // Web.Config app level settings
        private const string ApiCounterTimeoutIntervalKey = "ApiCounterTimeoutInterval";

        private const string EnableRestApiThrotlingKey = "EnableRestApiThrotling";
        #endregion

        private readonly IConfigurationManagerWrapper _configurationManager;

        /// <summary>
        /// Out target for the enable flag's parse; after a failed TryParse it holds false.
        /// </summary>
        private Boolean IsparsedResult;

        public RestRateLimitConfigration(IConfigurationManagerWrapper configurationManager)
        {
            Saas.Shared.Argument.IsNotNull(nameof(configurationManager), configurationManager);
            _configurationManager = configurationManager;
        }

        public int AllowedApiCountPerUser
        {
            get
            {

                // Int32.TryParse fails on null, empty or non-numeric text, so any of those gives
                // 0.
                if (Int32.TryParse(_configurationManager.AppSettings[MaxApiCounterPerSessionKey], out int parsedResult)) {
                    return parsedResult;
                }
                return 0;
            }
        }


        public int ResetAllowedApiCountDuration
        {
            get {
                // Used as a number of seconds by ApiHitCounter's purge timer.
                if (Int32.TryParse(_configurationManager.AppSettings[ApiCounterTimeoutIntervalKey], out int parsedResult))
                {
                    return parsedResult;
                }
                return 0;
            }
        }


        public bool EnableApiRateLimit
        {
            get
            {
                // bool.TryParse accepts true or false in any letter case and ignores surrounding
                // whitespace; anything else turns limiting off.
                if (bool.TryParse(_configurationManager.AppSettings[EnableRestApiThrotlingKey], out IsparsedResult))
                {
                    return IsparsedResult;
                }
                return false;
            }
        }
    }
}
