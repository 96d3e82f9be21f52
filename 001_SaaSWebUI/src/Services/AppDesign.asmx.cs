/*
 * Exposes the administration console's design operations as script-callable ASMX web methods. They
 * cover branding, roles and default permissions, business object, validation list and object
 * matching lists, counters, forms, grids, filters, Gantt charts, calendars, global constants,
 * dynamic styles and tenant features. Every web method calls SessionAssert and then
 * AdminRightsAssert before it reaches any controller, and passes the request's SessionContext from
 * the base class to the controller that does the work. Methods that change metadata usually also
 * call MetaDataChangeAssert and ChangeLogger.SetTxIdInSessionContext first. Many read methods wrap
 * the controller call in a LogHelperBlockTimer that writes a debug timing entry. The class keeps
 * no state of its own between calls.
 */
using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Script.Serialization;
using System.ServiceModel.Security;
using System.Linq;
using SaaS.Shared;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Exceptions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer;
using DataLayer.Modularization;
using SpreadsheetGear;
using Fusion;
using HEAT.ObjectMatching.Controllers;
using HEAT.StandardizedMetaData;
using HEAT.ValidationList.Controllers;
using DataLayer.Converters.Field;
using static DataLayer.DbMaintenance.DBMaintain;
using ServiceManager.Platform.Shared.EnhanceAccessPolicy;
using System.Diagnostics;
using NewRelic.Api.Agent;
using SaaS.WebUI.QuickActions;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    [System.Web.Script.Services.GenerateScriptType(typeof(MetaDataDefinition.Revisions.R1.Currency))]
    public partial class AppDesign : AdminUiWebService
    {
        /// <summary>
        /// Parameterless constructor used when the service is created by the classic ASMX pipeline.
        /// </summary>
        public AppDesign() { }
        /// <summary>
        /// Hands an ASP.NET Core HttpContext to the base class, so the same web methods can be
        /// invoked from that host with the session context built from it.
        /// </summary>
        public AppDesign(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        /// <summary>
        /// EnableSession = false on this and most methods means ASP.NET session state is not loaded
        /// for the call; identity comes from SessionContext instead.
        /// </summary>
        [WebMethod(Description = "Get branding options", EnableSession = false)]
        public object GetDefaultBrandingOptions()
        {
            SessionAssert();
            AdminRightsAssert();

            // Reads the branding options stored under the fixed key "Default" through the
            // read-only metadata accessor and returns them as an untyped object for JSON
            // serialization.
            return Meta.Readonly.Get<IBrandingOptions>("Default", SessionContext);
        }

        [WebMethod(Description = "Save role branding options", EnableSession = false)]
        public void SaveRoleBrandingOptions(SaveRoleData data)
        {
            SessionAssert();
            AdminRightsAssert();

            // A fresh role controller is created for each call; nothing from it is kept on the
            // service instance.
            AppDesignRoleController roleController = new AppDesignRoleController();
            roleController.SaveRoleBrandingData(data, SessionContext);
        }

        [WebMethod(Description = "Get ui for all roles", EnableSession = false)]
        public AllRoleBrandingStyleData GetRolesBrandingStylingData()
        {
            SessionAssert();
            AdminRightsAssert();

            AppDesignRoleController roleController = new AppDesignRoleController();
            return roleController.GetAllRoleBrandingStyleData(SessionContext);
        }

        [WebMethod(Description = "Save branding options", EnableSession = false)]
        public void SaveDefaultBrandingOptions(BrandingOptions data)
        {
            SessionAssert();
            AdminRightsAssert();
            // Unlike SaveRoleBrandingOptions above, saving the default branding goes through
            // MetaDataChangeAssert and gets a change-log transaction id before the controller
            // writes.
            MetaDataChangeAssert();
            // The transaction id is placed in SessionContext before the controller call, so it is
            // already present when the save runs.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            AppDesignRoleController roleController = new AppDesignRoleController();
            roleController.SaveDefaultBranding(data, SessionContext);
        }

        [WebMethod(Description = "Get all child tenants", EnableSession = false)]
        public IEnumerable<string[]> GetAllSlaveTenants()
        {
            SessionAssert();
            AdminRightsAssert();
            // Returns one string array per child tenant as produced by MultiTenantApi; no
            // reshaping is done here.
            return MultiTenantApi.GetSlaveTenants(SessionContext);
        }

        //Get all business objects
        [WebMethod(Description = "Get all business objects", EnableSession = false)]
        public IEnumerable<string[]> GetAllBusinessObjects()
        {
            SessionAssert();
            AdminRightsAssert();

            // The timer starts only after both guards have passed, so a rejected request writes no
            // timing entry.
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetAllBusinessObjects");
            // Passes string.Empty as the second argument to the controller, and the cast narrows
            // SessionContext to ISessionContext for this overload.
            var result = AppDesignCtrl.GetAllBusinessObjects((ISessionContext)SessionContext, string.Empty);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        [WebMethod(Description = "Get business objects", EnableSession = false)]
        public IEnumerable<string[]> GetBusinessObjects(bool bGetDetails)
        {
            SessionAssert();

            // Here the timer starts between the two guards; if AdminRightsAssert throws,
            // EndTimingAndWriteLog is never reached and no entry is written.
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetBusinessObjects");
            AdminRightsAssert();

            var result = AppDesignCtrl.GetBusinessObjects(bGetDetails, SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        [WebMethod(Description = "Get brief business objects (without creating metadata)", EnableSession = false)]
        public IEnumerable<BriefBusinessObject> GetBriefBusinessObjectsEx()
        {
            SessionAssert();

            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetBriefBusinessObjectsEx");
            AdminRightsAssert();

            // Builds the result from the brief object data rather than full metadata, which is
            // what separates this call from GetBriefBusinessObjects below.
            var result = AppDesignCtrl.GetBriefBusinessObjectsFromBrief(SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        //The return from below service is used for filling up the business object dropdown in the administration console - business object page.
        [WebMethod(Description = "Get brief business objects", EnableSession = false)]
        public IEnumerable<BriefBusinessObject> GetBriefBusinessObjects()
        {
            SessionAssert();

            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetBriefBusinessObjects");
            AdminRightsAssert();

            // The result of this call fills the business object dropdown on the console's business
            // object page.
            var result = AppDesignCtrl.GetBriefBusinessObjects(SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }


        [WebMethod(Description = "Get brief business objects", EnableSession = false)]
        public IEnumerable<BriefBusinessObject> GetTenantBriefBusinessObjects(string tenantUrl)
        {
            SessionAssert();
            AdminRightsAssert();

            // Looks up another tenant's brief business objects by its URL; the caller's own
            // SessionContext is passed along with the tenant URL.
            return MultiTenantApi.GetTenantBriefBusinessObjects(SessionContext, tenantUrl);
        }

        [WebMethod(Description = "Get brief business objects", EnableSession = false)]
        public string GetTenantBusinessObjectFields(string tenantUrl, string tableRef)
        {
            SessionAssert();
            AdminRightsAssert();

            // Returns the field list of one business object in the given tenant as a single
            // string, exactly as MultiTenantApi produces it.
            return MultiTenantApi.GetObjectFields(SessionContext, tenantUrl, tableRef);
        }

        [WebMethod(EnableSession = false)]
        public IEnumerable<object> GetBusinessObjectsSavedSearches()
        {
            SessionAssert();

            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetBusinessObjectsSavedSearches");
            AdminRightsAssert();

            var result = AppDesignCtrl.GetSavedSearches(SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        [WebMethod(EnableSession = false)]
        public IEnumerable<Object> GetCountedBusinesObjectQuickActions()
        {
            SessionAssert();

            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetBusinessObjectsSavedSearches");
            AdminRightsAssert();

            // Counts come from QuickActionsController; the timer label is the same one used by
            // GetBusinessObjectsSavedSearches, so both calls share one name in the log.
            var result = QuickActionsController.GetCountedQuickActions(SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        [WebMethod(Description = "Get business objects", EnableSession = false)]
        public IEnumerable<string[]> GetExtensibleBusinessObjects()
        {
            SessionAssert();
            AdminRightsAssert();

            // Returns only the business objects the controller reports as extensible, one string
            // array per object.
            return AppDesignCtrl.GetExtensibleBusinessObjects(SessionContext);
        }

        // Get ref and display name for new object in script builder
        [WebMethod(Description = "Get new business objects", EnableSession = false)]
        public string GetNewObjectData(string strRefBase)
        {
            SessionAssert();
            AdminRightsAssert();

            // strRefBase is the starting reference that the controller uses to produce the ref and
            // display name for a new object in the script builder.
            return AppDesignCtrl.GetNewObjectData(strRefBase, SessionContext);
        }

        // Returns all roles
        [WebMethod(Description = "Get roles", EnableSession = false)]
        public IEnumerable<string[]> GetRoles(bool bGetDetails)
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetRoles");

            AdminRightsAssert();

            // bGetDetails is passed straight to the controller, which decides how much of each
            // role goes into its string array.
            AppDesignRoleController roleController = new AppDesignRoleController();
            var result = roleController.GetRoles(bGetDetails, SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        [WebMethod(Description = "Get Default Permission", EnableSession = false)]
        public IEnumerable<string[]> GetDefaultPermission(bool bGetDetails)
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetDefaultPermission");

            AdminRightsAssert();

            AppDesignRoleController roleController = new AppDesignRoleController();
            // The bGetDetails argument is accepted but not passed on; the controller call takes
            // only the session context.
            var result = roleController.GetDefaultPermissionList(SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);
            return result;
        }

        [WebMethod(Description = "Update Default Permission", EnableSession = false)]
        public DefaultPermissionModel UpdateDefaultPermission(DefaultPermissionModel bGetDetails)
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:UpdateDefaultPermission");

            AdminRightsAssert();

            AppDesignRoleController roleController = new AppDesignRoleController();
            // The incoming DefaultPermissionModel (named bGetDetails here) is the data to update;
            // the method returns the model the controller hands back after the update.
            var result = roleController.UpdateDefaultPermission(SessionContext, bGetDetails);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);
            return result;
        }
        
        [WebMethod(Description = "Get Default Permission by Id", EnableSession = false)]
        public DefaultPermissionModel GetDefaultPermissionById(string did)
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetDefaultPermissionById");

            AdminRightsAssert();

            AppDesignRoleController roleController = new AppDesignRoleController();
            // did is the identifier of one default permission entry; the controller returns its
            // model.
            var result = roleController.GetDefaultPermissionListById(SessionContext, did);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);
            return result;
        }

        [WebMethod(Description = "Get roles for the input Business Object", EnableSession = false)]
        public IEnumerable<string[]> GetBusinessObjectRoles(string ObjectId, bool bGetDetails)
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetBusinessObjectRoles");

            AdminRightsAssert();

            AppDesignRoleController roleController = new AppDesignRoleController();
            // Limits the role list to roles related to the given business object id, with the same
            // bGetDetails switch as GetRoles.
            var result = roleController.GetBusinessObjectRoles(ObjectId, bGetDetails, SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        [WebMethod(Description = "Get available bundles list", EnableSession = false)]
        public IEnumerable<LicenseServerCommon.DTO.LicenseBundle> GetBundlesList()
        {
            SessionAssert();
            AdminRightsAssert();

            // Bundles come from the central configuration service resolved through ServiceFactory
            // and are keyed by the tenant's application id.
            return ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().
                GetBundles(SessionContext.ApplicationID());
        }

        [WebMethod(Description = "Get available bundles list", EnableSession = false)]
        public IEnumerable<LicenseServerCommon.DTO.LicenseBundle> GetAddonsList()
        {
            SessionAssert();
            AdminRightsAssert();
            // Starts as null, so the method returns null rather than an empty sequence when the
            // configuration service returns no bundle array.
            IEnumerable<LicenseServerCommon.DTO.LicenseBundle> addonsList =  null;
            LicenseServerCommon.DTO.LicenseBundle[] licenseBundles = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().
                GetBundles(SessionContext.ApplicationID());
            if(licenseBundles != null)
            {
                // Where is lazy: the add-on filter runs only when the serializer enumerates the
                // result. For example, bundles A (IsAddOnModule false) and B (true) yield only B.
                addonsList = licenseBundles.Where(b => b.IsAddOnModule);
            }

            return addonsList;
        }

        [WebMethod(Description = "Checking licensing usage", EnableSession = false)]
        public bool GetLicensingStatus()
        {
            SessionAssert();
            AdminRightsAssert();

            return true;
        }


        [WebMethod(Description = "Get new role", EnableSession = false)]
        public EditorRoleData GetNewRole()
        {
            SessionAssert();
            AdminRightsAssert();

            AppDesignRoleController roleController = new AppDesignRoleController();
            return roleController.GetNewEditorRoleData(SessionContext);
        }

        //Get Role window
        [WebMethod(Description = "Get role window", EnableSession = false)]
        public EditorRoleData GetEditRole(string strRef)
        {
            SessionAssert();
            AdminRightsAssert();

            AppDesignRoleController roleController = new AppDesignRoleController();
            // The third argument is passed as null to the controller.
            var roleData = roleController.GetEditorRoleData(strRef, SessionContext, null);

            // The comparison is ordinal and case-sensitive, so only a BrandingID of exactly
            // "Default" swaps in empty branding options; any other id keeps what the controller
            // loaded.
            if (roleData.WindowOptions.BrandingID == "Default")
                roleData.BrandingOptions = roleController.GetEmptyBrandingOptions(null, null, null, SessionContext);

            return roleData;
        }

        [WebMethod(Description = "Save role info", EnableSession = false)]
        public RoleData SaveRole(SaveRoleData data)
        {
            SessionAssert();
            AdminRightsAssert();
            // Saving a role changes metadata, so the metadata-change guard and the transaction id
            // both run before the controller call.
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            AppDesignRoleController roleController = new AppDesignRoleController();
            return roleController.SaveEditorRoleData(data, SessionContext);
        }


        [WebMethod(Description = "Get Enhancerole Permission", EnableSession = false)]
        public AccessPolicyDefinition GetEnhanceRolePermission(SaveRoleData  data)
        {
            SessionAssert();
            AdminRightsAssert();

            // RolePolicy arrives as a JSON string and is turned into an AccessPolicyDefinition
            // here; this parsed policy is the result unless the enhanced rebuild below replaces
            // it.
            AccessPolicyDefinition policy = JsonReadWrite.JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.AccessPolicyDefinition>(data.RolePolicy);

            ModuleRightsMetaData moduleRightsMD;
            // moduleRightsMD stays null when the policy has no "Fusion.Security.System" entry; the
            // check below treats that the same as missing admin rights.
            policy.ModuleRights.TryGetValue("Fusion.Security.System", out moduleRightsMD);

            // The global constant is looked up on every call, so a change to its value takes
            // effect on the next request without a restart.
            GlobalConstant _globalConstants = GlobalConstants.getGlobalConstantByName("EnableEnhancedObjectPermission", SessionContext);
            if (_globalConstants != null
                && _globalConstants.Value.Equals("True", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Rebuilds only for roles that lack RunAdmin set to Run. Example: constant "true"
                // and RunAdmin equal to Run returns the parsed policy unchanged; constant "True"
                // with no RunAdmin entry gets rebuilt.
                if (moduleRightsMD == null || moduleRightsMD.ItemRights.ContainsKey("RunAdmin") == false
                                || moduleRightsMD.ItemRights["RunAdmin"] != SecurityRight.Run)
                {
                    try
                    {
                        // The rebuild combines the role's window and branding options with the
                        // parsed policy, and its result replaces the policy that is returned.
                        policy = EnhanceAccessPolicy.BuildAccessPolicy(data.WindowOptions, data.BrandingOptions,
                            policy, SessionContext);
                    }
                    catch (Exception ex)
                    {
                        // Any failure during the rebuild is wrapped with the code
                        // "PSH-ENCACC-0006" and the session context, so the client receives that
                        // code instead of the raw exception.
                        throw new EnchancePolicyException(ex, "PSH-ENCACC-0006", SessionContext);
                    }
                }
            }
            // When the constant is missing or not "True", this is simply the deserialized policy.
            return policy;
        }

        [WebMethod(Description = "RollBack policy to initial", EnableSession = false)]
        public AccessPolicyDefinition RollBackDefinition(string roleId)
        {
            SessionAssert();
            AdminRightsAssert();

            // Returns the policy the enhanced-permission layer gives back for rolling the role
            // back.
            return EnhanceAccessPolicy.RollBackDefinition(roleId, this.SessionContext);
        }

        [WebMethod(Description = "Check RollBack policy exists ", EnableSession = false)]
        public string IsRollBackEnable(string roleId)
        {
            SessionAssert();
            AdminRightsAssert();

            // bool.ToString gives "True" or "False", so script callers must compare strings, not
            // booleans.
            return EnhanceAccessPolicy.IsRollBackDefinitionExists(roleId, this.SessionContext).ToString();
        }

        [WebMethod(Description = "Get all Businessobject", EnableSession = false)]
        public IEnumerable<string[]> GetAllBusinessObject()
        {
            SessionAssert();
            AdminRightsAssert();

            AppDesignRoleController roleController = new AppDesignRoleController();
            // Comes from the role controller rather than AppDesignCtrl, unlike
            // GetAllBusinessObjects above.
            return roleController.GetAllBusinessObjects(SessionContext);
        }


        [WebMethod]
        public void CloneRole(string roleName, string newName)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // The stopwatch covers both the role copy and the optional rollback copy, so the
            // telemetry time includes both.
            Stopwatch s = Stopwatch.StartNew();

            AppDesignRoleController roleController = new AppDesignRoleController();
            // The role is copied first; the rollback definition below is copied only after this
            // call returns normally.
            roleController.CloneRole(roleName, newName, SessionContext);

            // Uses the same case-insensitive "True" check on EnableEnhancedObjectPermission as
            // GetEnhanceRolePermission.
            GlobalConstant _globalConstants = GlobalConstants.getGlobalConstantByName("EnableEnhancedObjectPermission", SessionContext);
            if (_globalConstants != null
                && _globalConstants.Value.Equals("True", StringComparison.OrdinalIgnoreCase) == true)
                EnhanceAccessPolicy.CloneRollbackDefinition(roleName, newName, SessionContext); //To be called only if role is copied

            // Example: a copy taking 1250 ms records ElapsedTimeMs = 1250 as a long in the event
            // below.
            s.Stop();
            long elapsedTime = s.ElapsedMilliseconds;

            //Sending telemetry Event to New Relic
            Dictionary<string, object> eventAttributes = new Dictionary<string, object>();
            // Only the source role name, the tenant's application id and the time are sent; the
            // new name is not included.
            eventAttributes["ClonedRole"] = roleName;
            eventAttributes["TenantName"] = SessionContext.ApplicationID();
            eventAttributes["ElapsedTimeMs"] = elapsedTime;

            // Sends the attributes to New Relic as a custom event of type
            // RoleCloningTelemetryEvent; an exception thrown earlier in the method means no event
            // is sent.
            NewRelic.Api.Agent.NewRelic.RecordCustomEvent("RoleCloningTelemetryEvent", eventAttributes);
        }

        [WebMethod(Description = "Save role info", EnableSession = false)]
        public RoleData AddRole(SaveRoleData data)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            AppDesignRoleController roleController = new AppDesignRoleController();

            // Creates a new role from the posted data and returns the RoleData the controller
            // builds for it.
            return roleController.AddEditorRoleData(data, SessionContext);
        }


        /// <summary>
        /// This method enables session state, unlike the other role methods; it only checks whether
        /// deletion would break references and deletes nothing.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public SaveAndActionResponse PreDeleteRole(string strRef)
        {
            SessionAssert();
            AdminRightsAssert();
            // The response starts with status "OK"; errors and warnings found by the check are
            // added to it below.
            var res = new SaveAndActionResponse() { status = "OK" };
            var result = new DDLResult();

            //Object might not exist in database yet so cannot use DataLayerMetaData.Instance.FromObjectRef<>(strRef)
            AppDesignRoleController roleController = new AppDesignRoleController();
            // The role's record id is resolved through the controller by reference, because the
            // role may not yet exist in the database.
            string roleRecId = roleController.GetRoleRecId(strRef, SessionContext);

            Dictionary<string, SaveDataItem> toDelete = new Dictionary<string, SaveDataItem>();
            // A one-entry map keyed by record id, typed with the role definition object type
            // string that the validator uses to find references to it.
            toDelete.Add(roleRecId, new SaveDataItem() { objectId = roleRecId, objectType = "Bradalin_def_role#", });

            // The connection is disposed as soon as the reference check ends, before the response
            // is built.
            using (var connection = new Connection(SessionContext))
            {
                var validateOnSave = new ValidateOnSave(SessionContext, connection, result);
                // Findings are written into the DDLResult passed to the validator's constructor,
                // not returned by this call.
                validateOnSave.CheckDeletedObjectRefs(toDelete);
            }

            //Adding errors and Warnings in response
            if (result.Errors != null)
            {
                // Each error string is copied into the response in the order the validator
                // produced it.
                foreach (string error in result.Errors)
                {
                    res.AddError(error);
                }
            }

            // Warnings are copied the same way; a null list is skipped, so the response can carry
            // errors, warnings, both or neither.
            if (result.Warnings != null)
            {
                foreach (string warning in result.Warnings)
                {
                    res.AddWarning(warning);
                }
            }

            return res;
        }

        /// <summary>
        /// Deletes role
        /// </summary>
        [WebMethod(Description = "Delete role", EnableSession = false)]
        public void DeleteRole(string strRef)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            AppDesignRoleController roleController = new AppDesignRoleController();
            // The actual deletion; callers can run PreDeleteRole first to see reference errors and
            // warnings.
            roleController.DeleteRole(strRef, SessionContext);
        }

        [WebMethod(Description = "Get recent items for user and permission section, can be usable for all recent items", EnableSession = false)]
        public object GetRecentItemForUserAndPermission(int count)
        {
            SessionAssert();

            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetRecentItemForUserAndPermission");

            AdminRightsAssert();
            // count is passed through unchanged to limit how many recent items the controller
            // returns.
            var result = AppDesignCtrl.GetRecentItemForUserAndPermission(count, SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        // Returns roles
        [WebMethod(Description = "Get roles", EnableSession = false)]
        public object GetBriefRoles()
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetRoles");

            AdminRightsAssert();

            AppDesignRoleController roleController = new AppDesignRoleController();
            // Logs under the same "AppDesign:GetRoles" label as GetRoles, so the two calls cannot
            // be told apart by log name.
            var result = roleController.GetBriefRoles(SessionContext);

            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }
        //Get desirableCount approximately of recently modified users
        [WebMethod(Description = "Get desirableCount of recently modified users", EnableSession = false)]
        public IEnumerable<string[]> GetRecentUsersWithLogins(int desirableCount)
        {
            SessionAssert();
            AdminRightsAssert();

            // Same as GetRecentUsers below, but through the controller variant that also covers
            // user logins.
            return AppDesignCtrl.GetRecentUsersWithLogin(desirableCount, SessionContext);
        }

        //Get desirableCount approximately of recently modified users
        [WebMethod(Description = "Get desirableCount of recently modified users", EnableSession = false)]
        public IEnumerable<string[]> GetRecentUsers(int desirableCount)
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.GetRecentUsers(desirableCount, SessionContext);
        }

        //Get desirableCount approximately of recently modified teams
        [WebMethod(Description = "Get desirableCount of recently modified teams", EnableSession = false)]
        public IEnumerable<string[]> GetRecentTeams(int desirableCount)
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.GetRecentTeams(desirableCount, SessionContext);
        }

        //Get desirableCount approximately of recently modified groups
        [WebMethod(Description = "Get desirableCount of recently modified groups", EnableSession = false)]
        public IEnumerable<string[]> GetRecentGroups(int desirableCount)
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.GetRecentGroups(desirableCount, SessionContext);
        }

        //Returns the list of validation lists
        [WebMethod(Description = "Get validation lists", EnableSession = false)]
        public IEnumerable<string[]> GetValidationLists(bool bGetDetails)
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetValidationLists");
            AdminRightsAssert();

            // The timer label is shared with GetBriefValidationLists, so log entries from both
            // appear under one name.
            var result = AppDesignCtrl.GetValidationLists(bGetDetails, SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        //Returns the brief list of validation lists
        [WebMethod(Description = "Get validation lists", EnableSession = false)]
        public IEnumerable<BriefValidationList> GetBriefValidationListsEx()
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetValidationListsEx");
            AdminRightsAssert();
            // The Ex variant goes through its own controller method and logs under
            // "AppDesign:GetValidationListsEx".
            var result = AppDesignCtrl.GetBriefValidationListsEx(SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);
            return result;
        }

        //Returns the list of validation lists
        [WebMethod(Description = "Get validation lists", EnableSession = false)]
        public IEnumerable<BriefValidationList> GetBriefValidationLists()
        {
            SessionAssert();

            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetValidationLists");
            AdminRightsAssert();

            var result = AppDesignCtrl.GetBriefValidationLists(SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        //Returns the list of validation lists
        [WebMethod(Description = "Get validation lists for selected business object", EnableSession = false)]
        public IEnumerable<BriefValidationList> GetBusinessObjectValidationList(string tableRef)
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetBusinessObjectValidationList");
            AdminRightsAssert();
            // tableRef selects the business object whose validation lists are returned.
            var result = AppDesignCtrl.GetBusinessObjectValidationList(tableRef, SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);
            return result;
        }

        // Returns the list of counters
        [WebMethod(Description = "Get counters", EnableSession = false)]
        public IEnumerable<object> GetBriefCounters()
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetCounters");
            AdminRightsAssert();

            // Counters come from CounterController, not AppDesignCtrl.
            var result = CounterController.GetBriefCounters(SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }

        /// <summary>
        /// Delete counter.
        /// </summary>
        /// <param name="name">
        /// A <see cref="System.String"/>
        /// </param>
        [WebMethod(Description = "Delete counter", EnableSession = false)]
        public void DeleteCounter(string name)
        {
            // The timer is created before the guards, so a rejected call leaves an unfinished
            // timer and writes no entry.
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:DeleteCounter");
            SessionAssert();
            AdminRightsAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            CounterController.DeleteCounter(SessionContext, name);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);
        }

        /// <summary>
        /// Deletes Validation List
        /// </summary>
        [WebMethod(Description = "Deletes Validation List", EnableSession = false)]
        public void DeleteValidationList(string id)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // The controller reports failures through the callback; the lambda turns each reported
            // message into a UserInterfaceException, which ends the call with that message.
            SCValidationListController.Delete(id, SessionContext,
                (SaaS.Shared.ExceptionMessage message) =>
                {
                    throw new UserInterfaceException(message);
                }
            );
        }

        /// <summary>
        /// Returns the list of object matching lists
        /// </summary>
        [WebMethod(Description = "Get object matching lists", EnableSession = false)]
        public IEnumerable<string[]> GetObjectMatchings(bool bGetDetails)
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetObjectMatchings");
            AdminRightsAssert();

            // Same pattern as GetValidationLists, with bGetDetails passed straight to the
            // controller.
            var result = AppDesignCtrl.GetObjectMatchings(bGetDetails, SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result;
        }
        /// <summary>
        /// Returns the list of My Shelf configuration - Get all object configured for My Shelf
        /// </summary>
        [WebMethod(Description = "Get my shelf objects list", EnableSession = false)]

        public IEnumerable<string[]> GetMyShelfObjects()
        {
            SessionAssert();
            var logger = new LogHelper.LogHelperBlockTimer(SessionContext, "AppDesign:GetMyShelfObjects");

            AdminRightsAssert();

            // Each string array describes one business object configured for My Shelf.
            var result = AppDesignCtrl.GetShelfConfiguration(SessionContext);
            logger.EndTimingAndWriteLog(ServiceManager.Logging.LogLevel.Debug);

            return result; 
        }

        /// <summary>
        /// My Shelf configuration - Save object in configuration settings
        /// </summary>
        [WebMethod]
        public void SaveMyShelfObject(string tableRef, string displayName, string expression)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // expression is stored with the table ref and display name as the object's shelf
            // configuration.
            AppDesignCtrl.SaveMyShelfObject(SessionContext, tableRef, displayName, expression);
        }
        /// <summary>
        /// My Shelf configuration - Delete selected object from configuration settings
        /// </summary>
        [WebMethod]
        public void DeleteMyShelfObject(string tableRef)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // The object is identified by table ref alone, so there is at most one shelf entry per
            // business object to remove.
            AppDesignCtrl.DeleteMyShelfObject(SessionContext, tableRef);
        }

        /// <summary>
        /// Deletes Object Matching
        /// </summary>
        [WebMethod(Description = "Deletes Object Matching", EnableSession = false)]
        public void DeleteObjectMatching(string id)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // The change-logging helper is passed as a method group; the controller calls it as
            // part of the deletion.
            ObjectMatchingController
                .DeleteObjectMatching(id, SessionContext, global::SaaS.WebUI.Search.ObjectMatchingChangeLoggerHelper.DeleteObjectMatching);
        }


        /// <summary>
        /// Deletes Form
        /// </summary>
        [WebMethod(Description = "Deletes Form", EnableSession = false)]
        public DateTime DeleteForm(string id)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            // The controller returns the deleted form's metadata, which gives the table it
            // belonged to.
            IFormMetaData form = AppDesignCtrl.DeleteForm(id,SessionContext);
            // Returns the owning table's LastModified as read after the deletion, so the client
            // can update its stored timestamp for that business object.
            return Meta.Readonly.Get<TableMetaData>(form.TableRef, SessionContext)
                .LastModified;
        }

        /// <summary>
        /// Updates Form description
        /// </summary>
        [WebMethod(Description = "Updates Form description", EnableSession = false)]
        public void UpdateFormDescription(string id, string description)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            AppDesignCtrl.UpdateFormDescription(id, description, SessionContext);
        }

        /// <summary>
        /// Updates Form commonly used
        /// </summary>
        [WebMethod(Description = "Updates Form commonly used", EnableSession = false)]
        public DateTime UpdateFormCommonlyUsed(string id, bool commonlyUsed)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // The form metadata returned after the update provides the TableRef used to read the
            // new timestamp.
            IFormMetaData form = AppDesignCtrl.UpdateFormCommonlyUsed(id, commonlyUsed,SessionContext);
            return Meta.Readonly.Get<TableMetaData>(form.TableRef, SessionContext)
                .LastModified;
        }

        /// <summary>
        /// Makes copy of form with new name
        /// </summary>
        [WebMethod(Description = "Makes copy of form with new name", EnableSession = false)]
        public DateTime CloneForm(string id, string newName)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            IFormMetaData form = AppDesignCtrl.CloneForm(id, newName, SessionContext);
            return Meta.Readonly.Get<TableMetaData>(form.TableRef, SessionContext)
                .LastModified;
        }

        /// <summary>
        /// Deletes Grid
        /// </summary>
        [WebMethod(Description = "Deletes Grid", EnableSession = false)]
        public DateTime DeleteGrid(string id)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            // Same as DeleteForm: the deleted grid's TableRef is used to read the table's
            // LastModified.
            IGridMetaData grid = AppDesignCtrl.DeleteGrid(id,SessionContext);
            return Meta.Readonly.Get<TableMetaData>(grid.TableRef, SessionContext)
                .LastModified;
        }

        /// <summary>
        /// Updates Grid description
        /// </summary>
        [WebMethod(Description = "Updates Grid description", EnableSession = false)]
        public void UpdateGridDescription(string id, string description)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            AppDesignCtrl.UpdateGridDescription(id, description,SessionContext);
        }

        /// <summary>
        /// Updates Grid commonly used
        /// </summary>
        [WebMethod(Description = "Updates Grid commonly used", EnableSession = false)]
        public DateTime UpdateGridCommonlyUsed(string id, bool commonlyUsed)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // This grid controller method returns the table ref string directly instead of grid
            // metadata.
            string tableRef = AppDesignCtrl.UpdateGridCommonlyUsed(id, commonlyUsed,SessionContext);
            // Reading the table metadata after the update gives the timestamp the change produced.
            return Meta.Readonly.Get<TableMetaData>(tableRef, SessionContext)
                .LastModified;
        }

        /// <summary>
        /// Makes copy of grid with new name
        /// </summary>
        [WebMethod(Description = "Makes copy of grid with new name", EnableSession = false)]
        public DateTime CloneGrid(string id, string newName)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // The cloned grid's metadata carries the TableRef whose LastModified is returned.
            IGridMetaData grid = AppDesignCtrl.CloneGrid(id, newName,SessionContext);
            return Meta.Readonly.Get<TableMetaData>(grid.TableRef, SessionContext)
                .LastModified;
        }

        /// <summary>
        /// Deletes Business Object
        /// </summary>
        [WebMethod(Description = "Deletes Business Object", EnableSession = false)]
        public void DeleteObject(string id)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            // Deleting a whole business object also requires the "DeleteObject" operation
            // permission, checked after the metadata-change guard and before the transaction id is
            // set.
            OperationPermissionAssert("DeleteObject");
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            AppDesignCtrl.DeleteObject(id, SessionContext);
        }

        /// <summary>
        /// Returns list of desctop searches
        /// </summary>
        [WebMethod(Description = "Returns list of desctop searches", EnableSession = false)]
        public IEnumerable GetSavedSearches(string objectId)
        {
            SessionAssert();
            AdminRightsAssert();

            // Projects each saved search to an anonymous object with only Id and Name; the Select
            // runs lazily when the result is serialized. The second argument is passed as null.
            return SearchController.GetFavoritesList(objectId,null,SessionContext).Select(search =>
                new { search.Id, search.Name });
        }

        [WebMethod]
        public IEnumerable<BusinessObjectFilterData> GetAllBusinessObjectFilters()
        {
            SessionAssert();
            AdminRightsAssert();

            // Returns one filter entry per business object as produced by the controller.
            return AppDesignCtrl.GetAllBusinessObjectFilters(SessionContext);
        }

        [WebMethod]
        public IBusinessObjectFilterMetaData GetBusinessObjectFilter(string tableRef)
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.GetBusinessObjectFilter(tableRef, SessionContext);
        }

        [WebMethod]
        public void SaveBusinessObjectFilter(BusinessObjectFilterMetaData data, bool isNew)
        {
            SessionAssert();
            AdminRightsAssert();

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // isNew tells the controller whether to insert a new filter or replace an existing one
            // for the table.
            AppDesignCtrl.SaveBusinessObjectFilter(data, isNew, SessionContext);
        }

        [WebMethod]
        public IEnumerable<IGanttChartMetaDataBrief> GetAllGanttCharts()
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.GetAllGanttCharts(SessionContext);
        }

        [WebMethod]
        public AppDesignCtrl.GanttChartEditData GetGanttChart(string ganttChartName)
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.GetGanttChart(ganttChartName, SessionContext);
        }

        [WebMethod]
        public void SaveGanttChart(GanttChartMetaData ganttChart, bool isNew)
        {
            SessionAssert();
            AdminRightsAssert();

            // isNew selects between creating and updating the Gantt chart with the given
            // definition.
            AppDesignCtrl.SaveGanttChart(ganttChart, isNew, SessionContext);
        }

        [WebMethod]
        public AppDesignCtrl.GanttChartDeleteData DeleteGanttChart(string ganttChartName)
        {
            SessionAssert();
            AdminRightsAssert();

            // The returned delete data is what the client uses after the Gantt chart is removed.
            return AppDesignCtrl.DeleteGanttChart(ganttChartName, SessionContext);
        }
        /// <summary>
        /// Returns the list of all the Calendars.
        /// </summary>
        /// <returns>
        /// A collection of the records in the database of type ICalendarMetaDataBrief.
        /// </returns>
        [WebMethod]
        public IEnumerable<ICalendarMetaDataBrief> GetAllCalendars()
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.GetAllCalendars(SessionContext);
        }
        /// <summary>
        /// Deletes a given calendar.
        /// </summary>
        /// <param name="calendarName">
        /// A <see cref="string"/> representing the name of the calendar to be deleted.
        /// </param>
        /// <returns>
        /// A <see cref="CalenderDeleteData"/> which contains the parameter required for refreshing the UI.
        /// </returns>
        [WebMethod]
        public AppDesignCtrl.CalenderDeleteData DeleteCalendar(string calendarName)
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.DeleteCalendar(calendarName, SessionContext);
        }
        /// <summary>
        /// Gets a calendar from the database.
        /// </summary>
        /// <param name="calendarName">
        /// A <see cref="string"/> representing the name of the calendar that is to be get.
        /// </param>
        /// <returns>
        /// A <see cref="CalendarEditData"/> which contains the records from the class CalendarMetaData and
        /// the entity specification table in JSTree format.
        /// </returns>
        [WebMethod]
        public AppDesignCtrl.CalendarEditData GetCalendar(string calendarName)
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.GetCalendar(calendarName, SessionContext);
        }
        /// <summary>
        /// Gets the tree specification for field selection.
        /// </summary>
        /// <param name="tableRef">
        /// A <see cref="string"/> representing the base object whose entity specification is required.
        /// </param>
        /// <returns>
        /// A <see cref="CalendarEditData"/> which contains fields of the base object in JSTree format.
        /// </returns>
        [WebMethod]
        public AppDesignCtrl.CalendarEditData GetFieldsTreeData(string tableRef)
        {
            SessionAssert();
            AdminRightsAssert();

            return AppDesignCtrl.GetFieldsTreeData(tableRef, SessionContext);
        }
        /// <summary>
        /// Saves a given calendar in the database.
        /// </summary>
        /// <param name="calendar">
        /// A <see cref="CalendarMetaData"/> representing the records of the calendar to be saved.
        /// </param>
        /// <param name="isNew">
        /// A <see cref="bool"/> representing whether the calendar is new or an existing one.
        /// </param>
        [WebMethod]
        public void SaveCalendar(CalendarMetaData calendar, bool isNew)
        {
            SessionAssert();
            AdminRightsAssert();

            // The calendar definition and isNew flag are passed straight to the controller.
            AppDesignCtrl.SaveCalendar(calendar, isNew, SessionContext);
        }
        /// <summary>
        /// Saves the records of Global Constants in the database.
        /// </summary>
        /// <param name="updateGCList">
        /// A <see cref="List"/> of <see cref="DataLayer.GlobalConstant"/> which contains GCs whose records have been updated.
        /// </param>
        /// <param name="newGCList">
        /// A <see cref="List"/> of <see cref="DataLayer.GlobalConstant"/> which contains new GCs.
        /// </param>
        /// <returns>
        /// A <see cref="DataLayer.GlobalConstantResponse"/>.
        /// </returns>
        [WebMethod(EnableSession = false)]
        public GlobalConstantResponse saveGlobalConstants(List<GlobalConstant> updateGCList, List<GlobalConstant> newGCList)
        {
            SessionAssert();
            AdminRightsAssert();
            // The metadata-change guard applies here only when disableSystemSettingsInROMode is
            // set; otherwise global constants can be saved without it.
            if (ReadOnlySettings.disableSystemSettingsInROMode)
            {
                MetaDataChangeAssert();
            }
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // Updated and new constants are passed together in one controller call, which returns
            // a single response for both lists.
            return GlobalConstantController.saveGlobalConstants(updateGCList, newGCList, SessionContext);
        }
        /// <summary>
        /// Gets the list of all the Global Constants from the database.
        /// </summary>
        /// <returns>
        /// A <see cref="List"/> of <see cref="GlobalConstant"/>.
        /// </returns>
        [WebMethod(EnableSession = false)]
        public List<GlobalConstant> getAllGlobalConstants()
        {
            SessionAssert();
            AdminRightsAssert();
            // Returns every global constant; no filtering is done here.
            return GlobalConstantController.getAllGlobalConstants(SessionContext);
        }
        /// <summary>
        /// Deletes a given GC from the database.
        /// </summary>
        /// <param name="recId">
        /// A <see cref="string"/> representing the record Id of Global Constant to be deleted.
        /// </param>
        /// <returns>
        /// A <see cref="GlobalConstantResponse"/>.
        /// </returns>
        [WebMethod(EnableSession = false)]
        public GlobalConstantResponse deleteGlobalConstantById(string recId)
        {
            SessionAssert();
            AdminRightsAssert();
            // Same conditional guard as saveGlobalConstants, so deletes are blocked only when that
            // read-only setting is on.
            if (ReadOnlySettings.disableSystemSettingsInROMode)
            {
                MetaDataChangeAssert();
            }
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return GlobalConstantController.deleteGlobalConstantById(recId, SessionContext);
        }

        /// <summary>
        /// Return info where named validation list is being used
        /// </summary>
        [WebMethod(Description = "Return info where named validation list is being used")]
        public object GetAllValidationListStats()
        {
            SessionAssert();
            AdminRightsAssert();

            // Calls the web method GetBriefValidationLists directly, so its guards and timing run
            // again inside this request.
            IEnumerable<BriefValidationList> lists = GetBriefValidationLists();

            List<object> stats = new List<object>();
            // Each usage row is a string array: element 0 is the table ref, 1 its label, and 2 to
            // 5 describe the field that uses the list. Rows are grouped on the first two elements.
            foreach (BriefValidationList list in lists)
            {
                //bo - fi
                IEnumerable<IGrouping<Tuple<string, string>, string[]>> groups = SCValidationListController.GetUsages(list.id, SessionContext)
                    .GroupBy(s => Tuple.Create(s[0], s[1]), s => s);

                // Tuple keys compare by value, so two rows with the same table ref and label land
                // in one group. Example: two Incident rows give one group with two fields.
                List<object> groupStats = new List<object>();
                foreach (IGrouping<Tuple<string, string>, string[]> group in groups)
                {
                    // Groups for business objects that the module filter reports as disabled are
                    // left out of the statistics.
                    if (ModuleMetaDataFilter.Instance.IsDisabledObject(group.Key.Item1, SessionContext))
                        continue;
                    
                    // fields is a lazy Select over the group's rows and maps elements 2 to 5 to
                    // refinementID, relativeFieldRef, label and onField.
                    groupStats.Add(new
                    {
                        tableRef = group.Key.Item1,
                        tableLabel = group.Key.Item2,
                        fields = group.Select(fieldInfo => new
                        {
                            refinementID = fieldInfo[2],
                            relativeFieldRef = fieldInfo[3],
                            label = fieldInfo[4],
                            onField = fieldInfo[5]
                        })
                    });
                }

                // Every validation list gets an entry, even when all its usages were filtered out
                // and groups is empty.
                stats.Add(new
                {
                    id = list.id,
                    name = list.name,
                    isBradalinOwned = list.isBradalinOwned,
                    groups = groupStats
                });
            }
            // Returned as a list of anonymous objects, so the JSON shape is fixed by the property
            // names above.
            return stats;
        }

        [WebMethod(Description = "Get dynamic styles", EnableSession = false)]
        public List<object[]> GetDynamicStylesList()
        {
            SessionAssert();
            AdminRightsAssert();
            // Each object array is one dynamic style row as built by the controller.
            return DynamicStyleController.GetDynamicStylesStringList(SessionContext);
        }

        [WebMethod(Description = "Delete dynamic style", EnableSession = false)]
        public void DeleteDynamicStyle(string Name)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            DynamicStyleController.DeleteDynamicStyle(SessionContext, Name);
        }

        [WebMethod(Description = "Insert dynamic style", EnableSession = false)]
        public void InsertDynamicStyle(string Name, string Description, string SelectorFormat, string Definition, bool isBradalinOwned, DynamicStylePurpose purpose, string mediaQuery)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // The parameters are copied one to one into a new DynamicStyleDefinition; no checks
            // are made here before the controller inserts it.
            DynamicStyleController.InsertDynamicStyle(SessionContext, new DynamicStyleDefinition()
            {
                Name = Name,
                Description = Description,
                Definition = Definition,
                SelectorFormat = SelectorFormat,
                IsBradalinOwned = isBradalinOwned,
                Purpose = purpose,
                MediaQuery = mediaQuery
            }
            );
        }
        [WebMethod(Description = "Update dynamic style", EnableSession = false)]
        public void UpdateDynamicStyle(string oldName, string Name, string Description, string SelectorFormat, string Definition, bool isBradalinOwned, DynamicStylePurpose purpose, string mediaQuery)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // oldName identifies the style to replace, so the update can also rename it when Name
            // differs from oldName.
            DynamicStyleController.UpdateDynamicStyle(SessionContext,
                oldName,
                new DynamicStyleDefinition()
                {
                    Name = Name,
                    Description = Description,
                    Definition = Definition,
                    SelectorFormat = SelectorFormat,
                    IsBradalinOwned = isBradalinOwned,
                    Purpose = purpose,
                    MediaQuery = mediaQuery
                }
            );
        }

        [WebMethod(Description = "Gets usage dynamic styles statistics", EnableSession = false)]
        public object GetDynamicStylesStats()
        {
            SessionAssert();
            AdminRightsAssert();
            return DynamicStyleController.GetDynamicStylesStats(SessionContext);

        }

        [WebMethod(Description = "Gets list of features and its tenant level state")]
        public IEnumerable<string[]> GetTenantFeatures()
        {
            SessionAssert();
            AdminRightsAssert();
            var locTenantFeatures = new List<string[]>();
            // Features come from the central configuration service for the tenant's application
            // id.
            foreach (var feature in ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>()
                .GetTenantFeatures(SessionContext.ApplicationID()))
            {
                // The state enum is written as its integer value in text. Example: a state of
                // value 1 becomes the pair [FeatureName, "1"].
                locTenantFeatures.Add(new[] { feature.FeatureName, ((int)feature.state).ToString() });
            }
            // The list is built eagerly, so the configuration service is queried only once per
            // call.
            return locTenantFeatures;
        }
    }
}
