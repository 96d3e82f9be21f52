/*
 * Defines plain data carriers for role editing and saving, bundles, default permissions, branding
 * and themes, plus a validator subclass. The role classes are split by use. RoleData holds
 * writable definition objects, and RoleDataReadOnly holds read-only interfaces for the same
 * fields. EditorRoleData adds permissions and UI flags for the editor, and SaveRoleData carries
 * the policy as a string. BusinessObjectValidatorOverride reuses the base validator but answers
 * rule lookups from rules passed in. It also checks validated fields against validation list
 * definitions handed in by the caller whenever one of them matches.
 */
using DataLayer;
using DataLayer.Caching;
using DataLayer.DataAccessAPI.DataDefinitions;
using static DataLayer.DbMaintenance.DBMaintain;
using DataLayer.Revisions.Metaqueries;
using DataLayer.Revisions.R1;
using DataLayer.Scripting;
using DataLayer.Scripting.SignalR;
using DataTypes;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.BrandingSettings;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using SaaS.WebUI.Helpers;
using SaaS.WebUI.Metadata;
using SaaS.WebUI.Models;
using SaaS.WebUI.Services;
using SaaS.WebUI.StandardContracts;
using SaaS.WebUI.StandardContracts.Metadata.Filters;
using Ninject;
using ServiceManager.Logging;
using ServiceManager.Telemetry.Client;
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Web.Http;
using System.Web.Hosting;
using System.Xml.Serialization;
using DataLayer.Revisions.r2;
using DataLayer.Security.AccessRights;
using DataLayer.Contracts;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.DataAccessAPI.DataDefinitions.Expressions;
using DataLayer.DataAccessAPI.DataDefinitions.Fields;
using DataLayer.DataAccessAPI.DataDefinitions.Tables;
using DataLayer.Revisions.r2.QueryOptions;
using DataLayer.TimeZone.Contract;
using Newtonsoft.Json.Serialization;
using DataTypes.Expressions;
using AppServer.CacheNotifications.Contracts;
using System.Diagnostics.CodeAnalysis;
using MetaDataDefinition.Revisions.r2.SubscriptionDefinition;
using ServiceManager.Shared.DataTypeUtils;
using ServiceManager.Platform.Extensions;
using SaaS.WebUI.JETranslator;
using SaaS.WebUI.Models.HEATDesigner;
using SaaS.WebUI.Controllers.HEATDesignerAPI;
using AD.Services.Ldap.Contract;
using AD.Services.Ldap.Contract.Models;
using ServiceManager.Shared;

namespace SaaS.WebUI.AdminUI.Controllers {
    /// <summary>
    /// Editor view of a role, holding read-only window and branding options plus permission data
    /// and feature flags. Every reference field starts as null and every flag as false, so callers
    /// must fill in what they need.
    /// </summary>
    public class EditorRoleData
    {
        public string RecID;
        public string RoleID;
        public string DisplayName;
        public MetaDataDefinition.Revisions.R1.ReadOnly.IRoleWindowOptions WindowOptions = null;
        public MetaDataDefinition.Revisions.R1.ReadOnly.IBrandingOptions BrandingOptions = null;
        public RolePermissionData Permissions = null;
        public List<ModuleSecurityInfoItem> SystemPermissionsInfo = null; // non-configuration System pemrmissions , as defined by security infrastructure
        public Boolean MspUpgrade = false;
        public Boolean DownloadRights = false;
        public Boolean EmailSearchRights = false;
        public List<string> HiddenTabs = null;
    }

    /// <summary>
    /// Role definition with writable option objects; AccessPolicy stays null unless it is set.
    /// </summary>
    public class RoleData
    {
        [Id]
        public string RoleID;
        public string DisplayName;
        public string RecID;

        public MetaDataDefinition.Revisions.R1.RoleWindowOptions WindowOptions;
        public MetaDataDefinition.Revisions.R1.BrandingOptions BrandingOptions;
        public MetaDataDefinition.Revisions.R1.AccessPolicyDefinition AccessPolicy = null;
    }


    /// <summary>
    /// Same shape as RoleData but typed with read-only interfaces, and all three option fields are
    /// null by default.
    /// </summary>
    public class RoleDataReadOnly
    {
        [Id]
        public string RoleID;
        public string DisplayName;
        public string RecID;
        public MetaDataDefinition.Revisions.R1.ReadOnly.IRoleWindowOptions WindowOptions = null;
        public MetaDataDefinition.Revisions.R1.ReadOnly.IBrandingOptions BrandingOptions =  null;
        public MetaDataDefinition.Revisions.R1.ReadOnly.IAccessPolicyDefinition AccessPolicy = null;
    }

    /// <summary>
    /// Input for saving a role. Unlike RoleData, it has no RecID and carries the policy as the
    /// string RolePolicy instead of an AccessPolicyDefinition.
    /// </summary>
    public class SaveRoleData
    {
        public string RoleID;
        public string DisplayName;

        public RoleWindowOptions WindowOptions;
        public BrandingOptions BrandingOptions;
        public string RolePolicy;
    }

    /// <summary>
    /// A bundle of modules, where each Modules entry is a key and value pair of strings.
    /// </summary>
    public class BundleData {
        [Id] public string BundleId;
        public string DisplayName;
        public string RecID;
        public KeyValuePair<string, string>[] Modules;
    }

    /// <summary>
    /// Links one bundle to one role by id. The explicit parameterless constructor does nothing
    /// beyond the default one.
    /// </summary>
    public class RoleToBundle {
        public string BundleId;
        public string RoleID;
        public RoleToBundle() {
        }
    }

    public class DefaultPermissionModel {
        public string Id { get; set; }
        public IEnumerable<string> TableRefs { get; set; }
    }

    public class DefaultPermissionBODetails {
        public string tableRef { get; set; }
        public string tableDisplayName { get; set; }
    }

    public class AllRoleBrandingStyleData
    {
        public IEnumerable<string[]> AllRolesWithBrandingID;
        public Dictionary<string, object> BrandingOptions;
        public Dictionary<string, object> AllRolesStyleSetting;
    }

    /// <summary>
    /// Per-role UI switches, all off by default.
    /// </summary>
    public class RoleUI
    {
        public string BrandingID;
        public Boolean EnableNewUI = false;
        public Boolean EnableNewSSLandingPage = false;
        public Boolean SSExtendedRole = false;
        public Boolean EnableMobileAnalystUI = false;
        public Boolean SelfServiceRole = false;
    }

    public class ThemeSetting
    {
        public string RecId;
        public string RoleId;
        public string ApplicationId;
        public string Theme;
    }

    /// <summary>
    /// Overrides two base hooks. GetRules returns the rules given at construction, and validated
    /// field checks use the supplied validation list definitions whenever one of them matches.
    /// </summary>
    public class BusinessObjectValidatorOverride : BusinessObjectValidator
    {
        /// <summary>
        /// When this is null, every validated field check falls through to the base implementation.
        /// </summary>
        private List<ValidationListDefinition> _validationListDefinitions;
        private RuleMetaData _rules;
        /// <summary>
        /// Internal, so only code in this assembly can create it. The rules object is stored as
        /// given, null included, and is handed back by GetRules.
        /// </summary>
        internal BusinessObjectValidatorOverride(List<ValidationListDefinition> validationListDefinitions, RuleMetaData rules, ISessionContext sessionContext)
            : base(sessionContext)
        {
            _validationListDefinitions = validationListDefinitions;
            _rules = rules;
        }
        /// <summary>
        /// Handles one validated field. If a supplied definition has a RecId equal to the field's
        /// ValidatorRef, the field is checked here and the base check is skipped. Otherwise,
        /// including when no definitions were supplied, the base check runs.
        /// </summary>
        protected override void CheckValidatedFieldDefinition(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData md, IValidationHandler validationHandler, string validationFieldKey, MetaDataDefinition.Revisions.R1.ReadOnly.IValidatedFieldMetaData validatedFieldMetaData)
        {
            // Do special validation when validation lists are not yet complete.
            if (_validationListDefinitions != null)
            {
                // FirstOrDefault means that, with duplicate RecIds, only the first matching
                // definition is used.
                ValidationListDefinition validListDefinition = _validationListDefinitions.FirstOrDefault(item => item.RecId == validatedFieldMetaData.ValidatorRef);
                if (validListDefinition != null)
                {
                    // Now get any fields used in the condition of the validator.
                    HashSet<string> fields = new HashSet<string>();
                    // A missing target table is reported but does not stop the method. Collecting
                    // the condition fields is still attempted, so both problems can be reported
                    // for the same field.
                    if (DataLayer.Meta.Writable.Get<TableMetaData>(validListDefinition.TableRef, _sessionContext) == null)
                        validationHandler.Handle(md, ValidationResultObjectType.ValidatedField, ValidationResultObjectType.ValidatedFieldRule, validationFieldKey, S._S(string.Format("Target object {0} does not exist.", validListDefinition.TableRef)));
                    try
                    {
                        // Builds the field validation table from the id field ref and the
                        // definition, then adds the fields used in its condition to the set.
                        DataLayer.RuleDef.CollectExpressionFields(DataLayer.MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validatedFieldMetaData.ValidatedIdFieldRef, validListDefinition, _sessionContext).Condition, fields);
                    }
                    catch (Exception ex)
                    {
                        // A failure while building or reading the condition becomes a validation
                        // message instead of an exception, and the method continues.
                        validationHandler.Handle(md, ValidationResultObjectType.ValidatedField, ValidationResultObjectType.ValidatedFieldRule, validationFieldKey, ex.Message);
                    }
                    // Runs even after a failure above, using whatever fields were gathered before
                    // it. The HashSet keeps each field only once.
                    ValidateReferencedFields(md, validationHandler, validationFieldKey, fields);
                    return;
                }
                base.CheckValidatedFieldDefinition(md, validationHandler, validationFieldKey, validatedFieldMetaData);
            }
            else
            {
                base.CheckValidatedFieldDefinition(md, validationHandler, validationFieldKey, validatedFieldMetaData);
            }
        }
        /// <summary>
        /// Ignores md and sessionContext and returns the same rules object for every table.
        /// </summary>
        override protected RuleMetaData GetRules(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData md, ISessionContext sessionContext)
        {
            return _rules;
        }
    }
}
