/*
 * Answers license questions for the web host by combining a static map of features with the module
 * license keys that the module metadata filter reports as disabled for a session. Reset builds
 * that map from LicensedFeaturesEnum, keying each feature by the LicenseKeyAttribute on its
 * member. Every query then treats a feature as licensed exactly when its key is absent from the
 * session's disabled list. Object and layout queries expand the chosen features into the names
 * License lists for each one. Calls that reach the configuration service (module listing, taking
 * and releasing a license) turn a "no endpoint listening" failure into a fixed "License Server is
 * not running" message and rethrow other failures with their message.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Web;

using DataLayer;
using DataLayer.Modularization;
using static System.String;
using static System.Enum;
using ServiceManager.Logging;
using SaaS.WebUI.Context;
using System.Reflection;
using ServiceManager.Service.Common;
using LicenseServerCommon.DTO;
using CentralConfig.Contract;
using SaaS.WebUI.FusionSettings;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Licensing
{
    /// <summary>
    /// Licensing Controller
    /// 
    /// Controls the Host application's access to License Server
    /// Maintains a cached state of feature-to-license map
    /// Enfoces license policy
    /// </summary>
    public sealed partial class LicenseServerController : ILicenseController, IDisposable
    {
        /// <summary>
        /// Serializes Reset, since the maps it rebuilds are static and shared by every instance.
        /// </summary>
        private static readonly object Lock = new object();
        private        string _serviceUrl;
        private static readonly object InitLock = new object();
        private const string licenseLockFile = "0C7AF5C340914D43BB2FE6E435D64D42.tmp";
        private const string LICENSE_SERVER_IS_NOT_RUNNING = "You don't have License or License Server is not running.";
        private const string THERE_WAS_NO_ENDPOINT_LISTENING = "There was no endpoint listening";
        #region Private Members
        private string _serverStatus;
        private bool _serverOk;
        /// <summary>
        /// Maps a license key string to its feature; filled by Reset and iterated by every listing
        /// method, so it must be built before any query runs.
        /// </summary>
        private static Dictionary<string, LicensedFeaturesEnum> _featureMap;
        /// <summary>
        /// Maps a feature's display name, as given by License.GetFeatureName, to its license key.
        /// </summary>
        private static Dictionary<string, string> _keyMap;
        private static Dictionary<string, List<string>> _notLicensedObjects; 
        private static Dictionary<string, List<string>> _notLicensedLayouts; 
        private static Dictionary<string, List<string>> _licensedObjects;
        private static Dictionary<string, List<string>> _licensedLayouts;        

        private class LicenseState
        {
            public string FeatureName;
            public string FeatureKey;
            public bool Licensed;
            public bool HasError;
            public string ErrorMessage;
        }

        private static readonly LogAccess _logger = new LogAccess();

        #endregion

        private static List<LicenseBundle> _tenantBundles;

        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseServerController()
        {
            // Each new instance rebuilds the static maps, so creating a controller also resets the
            // state that existing instances read.
            Reset();
        }

        #region ILicenseController implementation
        /// <summary>
        /// Resets all internal states
        /// </summary>
        public void Reset()
        {
            lock (Lock)
            {
                Clear();

                // setup a map of feature to license keys
                _featureMap = new Dictionary<string, LicensedFeaturesEnum>();
                _keyMap = new Dictionary<string, string>();
                // Iterates the enum by member name and parses each name back, so every declared
                // member gets one entry; a member without a LicenseKeyAttribute yields a null key
                // and Add throws, as it also does for a key or display name used twice.
                foreach (var item in GetNames(typeof(LicensedFeaturesEnum)))
                {
                    var feature = (LicensedFeaturesEnum)Parse(typeof(LicensedFeaturesEnum), item);
                    _featureMap.Add(GetFeatureKey(feature), feature);
                    _keyMap.Add(License.GetFeatureName(feature), GetFeatureKey(feature));
                }


            
                // Drops cached LicenseServerSettings so the next read loads them again.
                SettingsController.ResetCache(typeof(LicenseServerSettings));
            }

        }
        public ModuleLicenseDescriptor[] GetAllModuleLicenseDescriptors(ISessionContext sessionContext)
        {
            try
            {
                var disabledModules = GetDisabledModuleLicenseKeys(sessionContext);

                // A module is reported active unless its Id appears among the disabled license
                // keys, so module Ids and feature license keys are compared directly; e.g.
                // disabled list {"M2"} with modules M1 and M2 gives M1 active and M2 inactive.
                var licensedModuleInformation = ServiceFactory.GetService<IConfigServiceAPI>().GetLicensedModules().Select(x => new ModuleLicenseDescriptor { Id = x.Id, Name = x.Name, IsActive = !disabledModules.Contains(x.Id) }).ToArray();

                return licensedModuleInformation;
            }
            catch (Exception ex)
            {
                // The unreachable-service case is recognized only by this text inside the message;
                // it is logged and replaced by the fixed not-running message passed through S._S.
                if (ex.Message.Contains(THERE_WAS_NO_ENDPOINT_LISTENING))
                {
                    _logger.LogInfo(SubSystemID.LicenseManager, sessionContext.FromSessionContext(), new Exception(LICENSE_SERVER_IS_NOT_RUNNING));
                    throw new Exception(S._S(LICENSE_SERVER_IS_NOT_RUNNING, HttpContext.Current.Convert()));
                }
                else {
                    _logger.LogInfo(SubSystemID.LicenseManager, sessionContext.FromSessionContext(), ex.Message);
                    // Other failures are rethrown as a new plain Exception carrying only the
                    // original message, so callers see neither the original exception type nor an
                    // inner exception.
                    throw new Exception(ex.Message);
                }
                
            }
        }

       
        /// <summary>
        /// Checkes the feature against the applied license policy
        /// </summary>
        /// <param name="feature">Feature to check for</param>
        /// <param name="sessionContext">Session whose disabled modules are checked</param>
        /// <returns>YES if the feature can be used, NO otherwise</returns>
        public bool IsFeatureLicensed(LicensedFeaturesEnum feature, ISessionContext sessionContext)
        {
            // The disabled list is fetched on each call, so the answer reflects the session's
            // module state at that moment.
            var disabledModuleIds = GetDisabledModuleLicenseKeys(sessionContext);

            var featureName = GetFeatureKey(feature);

            return IsFeatureLicensed(featureName, disabledModuleIds);
        }

        private bool IsFeatureLicensed(string featureKey, IEnumerable<string> disabledModuleIds)
        {
            // A null list counts as not licensed; otherwise the key must be absent, e.g. key "K1"
            // against {"K2"} is licensed, against {"K1"} is not.
            return disabledModuleIds != null && !disabledModuleIds.Contains(featureKey);
        }

        public LicenseClientSet GetClientLicenseSet(ISessionContext sessionContext)
        {
            var result = new LicenseClientSet();
            // Result keys are enum member names, not license keys; each entry goes through the
            // public overload, which fetches the disabled list again for every feature.
            foreach (var item in _featureMap)
            {
                result.Add(GetName(typeof(LicensedFeaturesEnum), item.Value), IsFeatureLicensed(item.Value, sessionContext));
            }
            return result;
        }

        public LicensingStatus GetLicenseStatus(ISessionContext sessionContext)
        {
            // Status, Message and ServerUrl are copied from instance fields; Features gets one
            // entry per map entry, named by the feature's display name.
            var result = new LicensingStatus
                {
                    Status = _serverOk,
                    Message = _serverStatus,
                    ServerUrl = _serviceUrl,
                    Features = new List<LicenseFeatureStatus>()
                };

            foreach (var item in _featureMap)
            {
                result.Features.Add(new LicenseFeatureStatus
                    {
                        Name = License.GetFeatureName(item.Value),
                        Licensed = IsFeatureLicensed(item.Value, sessionContext)
                    });
            }
            return result;
        }

        /// <summary>
        /// Releases all internal resources
        /// Called when the Host application is shut down
        /// </summary>
        public void Dispose()
        {
            try
            {
                Clear();
            }
            catch
            {
                // NOTE: swallow all exceptions pretending that there are no
                // critical errors
            }
        }

        /// <summary>
        /// Checkes the feature against the applied license policy
        /// </summary>
        /// <param name="featurename">Feature to check for</param>
        /// <param name="sessionContext">Session whose disabled modules are checked</param>
        /// <returns>True/False (0/1) whether feature is licensed</returns>
        public bool IsFeatureLicensed(string featurename, ISessionContext sessionContext)
        {

            // Enum.IsDefined with a string matches member names only and is case-sensitive, so an
            // unknown or differently cased name returns false without consulting the session.
            if (!System.Enum.IsDefined(typeof(LicensedFeaturesEnum), featurename))
            {

                return false;
            }
            else
            {
                var feature = (LicensedFeaturesEnum)System.Enum.Parse(typeof(LicensedFeaturesEnum), featurename);
                return IsFeatureLicensed(feature, sessionContext);
            }

        }

        public string[] GetNotLicensedObjects(ISessionContext sessionContext)
        {

            var disabledModuleIds = GetDisabledModuleLicenseKeys(sessionContext);

            var result = new List<string>();

            // With nothing disabled no feature can be unlicensed, so the loop is skipped and an
            // empty array is returned.
            if (disabledModuleIds.Any())
            {
                foreach (var featureName in _featureMap.Keys)
                {
                    if (!IsFeatureLicensed(featureName, disabledModuleIds))
                    {
                        // Names from several unlicensed features are concatenated, so a name
                        // controlled by two features appears twice.
                        result.AddRange(License.GetControlledObjects(_featureMap[featureName]));
                    }
                }
            }
            return result.ToArray();
        }


        public string[] GetNotLicensedLayouts(ISessionContext sessionContext)
        {
            var disabledModuleIds = GetDisabledModuleLicenseKeys(sessionContext);

            var result = new List<string>();

            // Same filter as GetNotLicensedObjects, but collecting the layout names each
            // unlicensed feature controls.
            if (disabledModuleIds.Any())
            {
                foreach (var featureName in _featureMap.Keys)
                {
                    if (!IsFeatureLicensed(featureName, disabledModuleIds))
                    {
                        result.AddRange(License.GetControlledLayouts(_featureMap[featureName]));
                    }
                }
            }
            return result.ToArray();
        }


        public string[] GetLicensedObjects(ISessionContext sessionContext)
        {
            var disabledModuleIds = GetDisabledModuleLicenseKeys(sessionContext);

            var result = new List<string>();
            // Unlike the unlicensed variants there is no early exit: with an empty disabled list
            // every feature qualifies and all controlled objects are returned.
            foreach (var featureName in _featureMap.Keys)
            {
                if (IsFeatureLicensed(featureName, disabledModuleIds))
                {
                    result.AddRange(License.GetControlledObjects(_featureMap[featureName]));
                }
            }

            return result.ToArray();
        }

        public string[] GetLicensedLayouts(ISessionContext sessionContext)
        {
            var disabledModuleIds = GetDisabledModuleLicenseKeys(sessionContext);

            var result = new List<string>();
            // Mirror of GetLicensedObjects for layouts; duplicates across features are kept.
            foreach (var featureName in _featureMap.Keys)
            {
                if (IsFeatureLicensed(featureName, disabledModuleIds))
                {
                    result.AddRange(License.GetControlledLayouts(_featureMap[featureName]));
                }
            }

            return result.ToArray();
        }

        public bool IsLicensed
        {
            // Always reports true; per-feature answers come from IsFeatureLicensed.
            get { return true; }
        }

        public void ReleaseLicense(ISessionContext sessionContext)
        {
            try
            {
                // The license to give back is identified by the session's application ID and
                // session ID, the same pair sent when the license is taken in
                // VerifyAndTakeLicense.
                ServiceFactory.GetService<IConfigServiceAPI>().ReleaseLicense(sessionContext.ApplicationID(), sessionContext.SessionId());
            }
            catch (Exception ex)
            {
                
                // Same failure translation as GetAllModuleLicenseDescriptors: the endpoint text
                // selects the fixed message, anything else keeps its own message.
                if (ex.Message.Contains(THERE_WAS_NO_ENDPOINT_LISTENING))
                {
                    _logger.LogInfo(SubSystemID.LicenseManager, sessionContext.FromSessionContext(), new Exception(LICENSE_SERVER_IS_NOT_RUNNING));
                    throw new Exception(S._S(LICENSE_SERVER_IS_NOT_RUNNING, HttpContext.Current.Convert()));
                }
                else
                {
                    _logger.LogInfo(SubSystemID.LicenseManager, sessionContext.FromSessionContext(), ex.Message);
                    throw new Exception(ex.Message);
                }
            }

        }
                            

        public void VerifyAndTakeLicense (string selectedRole, ISessionContext sessionContext)
        {
            try
            {
                // Without a role policy the bundle name stays empty and no add-ons are sent; the
                // service then receives a null array rather than an empty one.
                var bundleName = string.Empty;
                List<string> addOns = null;
                IRolePolicyMetaData rolePolicy = Meta.Readonly.Get<IRolePolicyMetaData>(selectedRole, sessionContext);
                if (rolePolicy != null)
                {
                    AccessPolicyDefinition policy = rolePolicy.Policy as AccessPolicyDefinition;
                    bundleName = policy.BundleName;
                    addOns = policy.AllowedAddOns;
                }
                string namedLicenseBundle = string.Empty;
                var isNamedUser = false;
                // The connection is only needed for the named-user check and is disposed before
                // the service call.
                using (var conn = new Connection(sessionContext))
                {
                    // Also yields the bundle tied to the named user, which is sent to the service
                    // alongside the role's bundle.
                    isNamedUser  = IsNamedUser(conn, sessionContext.LoginID(), out namedLicenseBundle);
                }
                LicenseResult res = ServiceFactory.GetService<IConfigServiceAPI>().VerifyAndTakeLicense(sessionContext.ApplicationID(), sessionContext.SessionId(), sessionContext.LoginID(), selectedRole, bundleName, addOns != null ?  addOns.ToArray() : null, isNamedUser, namedLicenseBundle);
                // A failed result is turned into an exception here; the catch below then receives
                // it and rethrows a new Exception with the same message, logging that message a
                // second time.
                if (!res.Success)
                {
                    // An empty error message is treated the same as an unreachable server.
                    if (!string.IsNullOrEmpty(res.ErrorMessage))
                    {
                        _logger.LogInfo(SubSystemID.LicenseManager, sessionContext.FromSessionContext(), res.ErrorMessage);
                        throw new Exception(res.ErrorMessage);
                    }
                    else
                    {
                        _logger.LogInfo(SubSystemID.LicenseManager, sessionContext.FromSessionContext(), new Exception(LICENSE_SERVER_IS_NOT_RUNNING));
                        throw new Exception(S._S(LICENSE_SERVER_IS_NOT_RUNNING, HttpContext.Current.Convert()));
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains(THERE_WAS_NO_ENDPOINT_LISTENING))
                {
                    _logger.LogInfo(SubSystemID.LicenseManager, sessionContext.FromSessionContext(), new Exception(LICENSE_SERVER_IS_NOT_RUNNING));
                    throw new Exception(S._S(LICENSE_SERVER_IS_NOT_RUNNING, HttpContext.Current.Convert()));
                }
                else
                {
                    _logger.LogInfo(SubSystemID.LicenseManager, sessionContext.FromSessionContext(), ex.Message);
                    throw new Exception(ex.Message);
                }
            }
        }
        #endregion

        #region Private Methods

        private List<string> GetDisabledModuleLicenseKeys(ISessionContext sessionContext)
        {
            // Materialized into a list so the per-feature loops, Any and Contains all run against
            // one fixed snapshot.
            return ModuleMetaDataFilter.Instance.GetDisabledModuleLicenseKeys(sessionContext).ToList();
        }

        private void Clear()
        {            
        }


        #endregion

        #region Helpers
        /// <summary>
        /// Get license key string associated with the feature
        /// </summary>
        /// <param name="value">Feature</param>
        /// <returns>License key string</returns>
        private static string GetFeatureKey(LicensedFeaturesEnum value)
        {
            // Reads the enum member's field by its name to reach its attributes; e.g. a member
            // carrying LicenseKey("K1") gives "K1".
            var fieldInfo = value.GetType().GetField(value.ToString());

            if (!(fieldInfo.GetCustomAttributes(typeof(LicenseKeyAttribute), false) is LicenseKeyAttribute[] attribs))

                return null;

            // Only the first attribute is used; a member with none gives null.
            return attribs.Length > 0 ? attribs[0].LicenseKey : null;
        }

        /// <summary>
        /// Returns empty when the session has no current role, the role has no policy metadata, or
        /// the policy is not an AccessPolicyDefinition.
        /// </summary>
        private string GetBundleName(ISessionContext sessionContext)
        {
            var bundleName = String.Empty;
            if (!IsNullOrEmpty(sessionContext.CurrentRole()))
            {
                IRolePolicyMetaData rolePolicy = Meta.Readonly.Get<IRolePolicyMetaData>(sessionContext.CurrentRole(), sessionContext);
                if (rolePolicy == null)
                {
                    return String.Empty;
                }
                AccessPolicyDefinition policy = rolePolicy.Policy as AccessPolicyDefinition;
                if (policy == null)
                {
                    return String.Empty;
                }
                bundleName = policy.BundleName;
            }
            return bundleName;
        }

        #endregion
    }
}
