/*
 * Handles role administration: it builds the payload for a new role in the editor, lists roles
 * with their tabs and branding, validates and saves role policies and branding, and inserts,
 * patch-inserts and clones roles. The save paths deserialize the policy JSON, check every
 * row-condition expression, merge the Default branding's UI options under the role's own, and then
 * hand a RoleData to UpdateRole. The insert paths run ValidateRole and a duplicate check, write
 * the Frs_def_role row and its translation rows, store branding and window metadata and the access
 * policy, and write change-log entries. Several methods accept an outer connection and dispose
 * only a connection they opened themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Xml.Linq;
using DataLayer;
using DataLayer.Expressions;
using DataLayer.Security;
using DataLayer.Security.AccessRights;
using HEAT.Cache;
using HEAT.BrandingSettings.Models;
using JsonReadWrite;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Services;
using ServiceManager.Platform.Shared.EnhanceAccessPolicy;
using static DataLayer.ExpressionStatus;
using SaaS.StandardizedMetadata;
using static DataLayer.ExpressionFunction;
using SaaS.WebUI.QuickActions;


namespace SaaS.WebUI.AdminUI.Controllers
{
    /// <summary>
    /// AppDesign Role controller.
    /// </summary>
    internal sealed partial class AppDesignRoleController
    {
        /// <summary>
        /// Builds the editor payload for a role that does not exist yet. It picks an unused
        /// "NewRoleN" id, creates blank branding, and attaches default permissions, the module list
        /// and the upgrade flag. Nothing is written to the database here.
        /// </summary>
        public EditorRoleData GetNewEditorRoleData(ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                // get a new Role ID
                Query idQuery = new Query();
                idQuery.AddTable(new QuerySyntax.Table("Frs_def_role", "role", null, null));
                idQuery.AddField("role.RoleID");

                idQuery.Connection = connection;
                // Numbering starts at 1, so the first candidate is always "NewRole1".
                int newId = 1;

                HashSet<string> roleIds = new HashSet<string>();
                foreach (Record r in idQuery)
                {
                    // Collects every existing role id so the loop below can probe candidates
                    // against them.
                    roleIds.Add((string)r.tf["role.RoleID"]);
                }

                // The comparer passed here selects the LINQ Contains overload, so each probe is a
                // linear, case-insensitive scan. Example: with existing ids "NewRole1" and
                // "newrole2", the probes 1 and 2 match and the loop stops at 3, giving "NewRole3".
                while (roleIds.Contains("NewRole" + newId.ToString(CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase))
                    newId++;

                // gather branding options
                BrandingOptions brandingOptions = GetEmptyBrandingOptions(null, null, null, sessionContext);


                // gather permissions
                EditorRoleData roleData = new EditorRoleData()
                {
                    RoleID = "NewRole" + newId.ToString(CultureInfo.InvariantCulture),
                    DisplayName = "NewRole" + newId.ToString(CultureInfo.InvariantCulture),
                    BrandingOptions = brandingOptions,
                    WindowOptions = new RoleWindowOptions()
                    {
                        RoleID = "NewRole" + newId.ToString(CultureInfo.InvariantCulture),
                        BrandingID = "Default",
                        Workspaces = new List<WorkspaceConfig>(),
                        LastModified = DateTime.Now
                    },
                    Permissions = GetNewRolePermissionData(connection, sessionContext),
                    SystemPermissionsInfo = new ModuleSecurityRegistry(sessionContext).GetModulesInfo(null),
                    MspUpgrade = Authorization.MspUpgrade(sessionContext)
                };

                // The return sits inside the using block, so the connection stays open until
                // GetNewRolePermissionData has finished with it and is disposed only afterwards.
                return roleData;
            }
        }

        /// <summary>
        /// Builds a new BrandingOptions in which only BrandingID and LastModified come from
        /// brandingOptions; every other field comes from defaultBrandingOptions or falls back to
        /// empty or false. When brandingOptions is null, a new id is generated from the context's
        /// application id. EnableMobileAnalystUI is not assigned here, so it keeps the type's
        /// default value. This is why SaveRoleBrandingData copies the role's own flags back
        /// afterwards.
        /// </summary>
        public BrandingOptions GetEmptyBrandingOptions(
            BrandingOptions brandingOptions = null,
            IBrandingOptions defaultBrandingOptions = null,
            Dictionary<string, object> uiOptions = null,
            ISessionContext context = null)
        {
            // defaultBrandingOptions can be null
            List<ExternalLink> bottomLinks = new List<ExternalLink>();
            // The link lists are always new List instances, so adding to them never changes the
            // default branding's own collections. The items themselves are the same objects, cast
            // to ExternalLink.
            if (defaultBrandingOptions != null && defaultBrandingOptions.BottomLinks != null)
            {
                bottomLinks.AddRange(defaultBrandingOptions.BottomLinks.Select(link => (ExternalLink)link));
            }
            List<ExternalLink> topLinks = new List<ExternalLink>();
            if (defaultBrandingOptions != null && defaultBrandingOptions.TopLinks != null)
            {
                topLinks.AddRange(defaultBrandingOptions.TopLinks.Select(link => (ExternalLink)link));
            }


            // gather branding options
            BrandingOptions options = new BrandingOptions
            {
                BottomLinks = bottomLinks,
                BrandingID = brandingOptions != null ? brandingOptions.BrandingID : ODB.NewGuid(context.ApplicationID()),
                LogoImage = defaultBrandingOptions != null ? defaultBrandingOptions.LogoImage : string.Empty,
                EnableNewUI = defaultBrandingOptions != null ? defaultBrandingOptions.EnableNewUI : false,
                SelfServiceRole = defaultBrandingOptions != null ? defaultBrandingOptions.SelfServiceRole : false,
                EnableNewSSLandingPage = defaultBrandingOptions != null ? defaultBrandingOptions.EnableNewSSLandingPage : false,
                SSExtendedRole = defaultBrandingOptions != null ? defaultBrandingOptions.SSExtendedRole : false,
                UiOptions = uiOptions ?? new Dictionary<string, object>(),
                SelectorOptions = defaultBrandingOptions != null ?
                    (SelectorOptions)defaultBrandingOptions.SelectorOptions :
                    new SelectorOptions
                    {
                        NewWindow = false,
                        SelectorMenu = false,
                        SelectorMenuOther = false
                    },
                SkinCssName = defaultBrandingOptions != null ? defaultBrandingOptions.SkinCssName : string.Empty,
                SystemMenuOptions = defaultBrandingOptions != null ?
                    (SystemMenuOptions)defaultBrandingOptions.SystemMenuOptions :
                    new SystemMenuOptions
                    {
                        EnableChangePassword = false,
                        EnableChatAsAnalyst = false,
                        EnableChatAsUser = false,
                        EnableEditProfile = false,
                        EnableHelp = false,
                        EnableLogout = false
                    },
                TopLinks = topLinks,
                LastModified = brandingOptions != null ? brandingOptions.LastModified : new DateTime(2000, 1, 1, 1, 1, 1, DateTimeKind.Utc)
            };
            // When brandingOptions is null, LastModified is the fixed UTC value 2000-01-01
            // 01:01:01 rather than the current time.
            return options;
        }

        /// <summary>
        /// Returns role rows through AppDesignCtrl.GetObjects. Roles are joined to their desktop
        /// rows, and a details column turns each role's stored window definition into a
        /// comma-separated list of tab titles via ExtractPages. The column named in the fourth
        /// argument switches between role.RoleID and role.DisplayName depending on bGetDetails.
        /// </summary>
        public IEnumerable<string[]> GetRoles(bool bGetDetails, ISessionContext sessionContext)
        {
            DetailsInfo details = new DetailsInfo()
            {
                strDefinitionColName = "details.Definition",
                typeMetaData = typeof(RoleWindowOptions),
                columnDetails = new List<string>() { "role.DisplayName" },
                details = new List<Expression<Func<object, string>>>()
                {
                    r => ExtractPages((RoleWindowOptions)r)
                }
            };

            var queryRoles = new Query();
            queryRoles.AddTable(new QuerySyntax.Table(RoleQueries.TableNames.roles, "role", null, null));
            // The join pairs each role with the desktop row that has the same RoleID.
            queryRoles.AddJoin("role", RoleQueries.TableNames.roleDesktop, "details", null, r => r.tf["role.RoleID"] == r.tf["details.RoleID"]);

            return AppDesignCtrl.GetObjects(sessionContext, queryRoles, "role.RoleID", bGetDetails ? "role.RoleID" : "role.DisplayName", bGetDetails, details);
        }

        /// <summary>
        /// Finds the roles that have an ObjectWorkspace tab pointing at the given business object.
        /// It matches either the exact objectId or its prefix up to and including the first "#".
        /// </summary>
        public IEnumerable<string[]> GetBusinessObjectRoles(string objectId, bool bGetDetails, ISessionContext sessionContext)
        {
            var roles = GetRoles(bGetDetails, sessionContext);
            string businessObjectWithPrivmarker = string.Empty;
            // Example: "Incident#Closed" gives the prefix "Incident#". If objectId already ends
            // with "#", the prefix stays empty and only the exact id can match. If objectId has no
            // "#" at all, IndexOf returns -1 and Substring(0, 0) also yields an empty prefix.
            if (!objectId.EndsWith("#"))
            {
                var index = objectId.IndexOf("#");
                businessObjectWithPrivmarker = objectId.Substring(0, index + 1);
            }

            List<string[]> rolesWithBO = new List<string[]>();
            if (roles != null)
            {
                foreach (var role in roles)
                {
                    // A new connection is opened and disposed for every role, and each one loads
                    // that role's read-only data.
                    using (Connection connection = new Connection(sessionContext))
                    {
                        RoleDataReadOnly roleData = this.GetRoleReadOnly(role[0], sessionContext, connection);
                        if (roleData.WindowOptions != null)
                        {
                            foreach (var ws in roleData.WindowOptions.Workspaces)
                            {
                                if (ws.workspaceType == "ObjectWorkspace")
                                {
                                    // The workspace's jsonConfig is parsed to read its objectRef.
                                    var fields = JsonObject.JsonToDictionary(ws.jsonConfig);

                                    if (fields["objectRef"].Equals(objectId) || fields["objectRef"].Equals(businessObjectWithPrivmarker))
                                    {
                                        // Copies the first four columns of the GetRoles row, so
                                        // those rows must have at least four entries. A role is
                                        // added once for each matching workspace, so a role with
                                        // two matching tabs appears twice.
                                        rolesWithBO.Add(new string[] { role[0], role[1], role[2], role[3] });
                                    }

                                }
                            }
                        }
                    }
                }
            }

            return rolesWithBO;
        }

        //Update Defaut Permission Data
        public DefaultPermissionModel UpdateDefaultPermission(ISessionContext context, DefaultPermissionModel model)
        {
            // Rejects a null context or model, an empty Id, and the "Default Objects" entry
            // (compared case-insensitively) before touching the database.
            if (context == null || model == null)
            {
                throw new UserInterfaceException(S._E("Invalid Request Payload.."));
            }

            if (string.IsNullOrEmpty(model.Id))
            {
                throw new UserInterfaceException(S._E("Id cannot be null."));
            }
            if (string.Equals("Default Objects", model.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new UserInterfaceException(S._E($"Update failed for {model.Id}"));
            }

            // When TableRefs is null or empty, nothing is written and the model is returned
            // unchanged.
            if (model.TableRefs != null && model.TableRefs.Count() > 0)
            {
                using (IConnection connection = new Connection(context))
                {
                    var validTables = GetBusinessObjectNames(context);

                    var queryupdate = new DataLayer.Update(DefaultPermissionQueries.TableName)
                    {
                        Connection = connection
                    };

                    // Each entry is trimmed and kept only if it names a known business object,
                    // then the survivors are joined with commas. Example: [" Incident ", "Bogus"]
                    // with Incident valid is stored as "Incident". The returned model still
                    // carries the original, unfiltered list.
                    var data = model.TableRefs.Where(x => validTables.Contains(x.Trim())).Select(x => x.Trim());
                    string tableRefs = String.Join(",", data);

                    queryupdate.SetValue(DefaultPermissionQueries.Columns.tableRefs, tableRefs);

                    // Updates only the row whose top-level tab equals model.Id.
                    queryupdate.AddWhere(r => r.tf[DefaultPermissionQueries.Columns.field_TopLevelTab].FetchString() == model.Id);

                    // A result of -1 from Execute is reported as a failure. Any other row count,
                    // including zero, counts as success.
                    if (queryupdate.Execute() == -1)
                    {
                        throw new UserInterfaceException(S._E($"Unable to update TableRefs for Id {model.Id}"));
                    }
                }

                // The cache entry is removed only after the update has run and its connection is
                // disposed, so the next read reloads the new TableRefs.
                HeatCacheKey defaultPermissionCacheKey = DefaultPermissionQueries.GetCacheKey(context.ApplicationID());
                if (defaultPermissionCacheKey != null)
                {
                    HeatCacheController.Cache.Delete(defaultPermissionCacheKey.ToString());
                }
            }

            return model;
        }

        /// <summary>
        /// Returns one anonymous object per role, holding its id, display name, tab list and
        /// last-modified time. Each role's window options are loaded separately through the
        /// read-only metadata cache.
        /// </summary>
        public object GetBriefRoles(ISessionContext sessionContext)
        {
            List<object> out_rolesname = new List<object>();
            using (Connection connection = new Connection(sessionContext))
            {
                Query query = new Query()
                {
                    Connection = connection
                };
                query.AddTable(new QuerySyntax.Table("Frs_def_role", "role", null, null));
                query.AddFields(new string[]  { "role.RoleID" , "role.DisplayName", "role.LastModDateTime" });

                foreach (Record rec in query)
                {
                    var roleWindowOptions = Meta.Readonly.Get<IRoleWindowOptions>(rec.tf["role.RoleID"].FetchString(), sessionContext);
                    // Returns an empty string when the role has no window options or no
                    // workspaces.
                    var tabs = ExtractPages(roleWindowOptions);

                    out_rolesname.Add(new {RoleID = rec.tf["role.RoleID"].FetchString(),
                                           DisplayName = rec.tf["role.DisplayName"].FetchString(),
                                           RoleTabs = tabs,
                                           LastModified = rec.tf["role.LastModDateTime"].FetchDateTime()});
                }
            }
            return out_rolesname;
        }

        /// <summary>
        /// Lists each role as [RoleID, DisplayName, BrandingID], ordered by display name, with the
        /// branding id taken from the joined desktop row.
        /// </summary>
        public IEnumerable<string[]> GetRolesWithBranding(ISessionContext sessionContext)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                Query query = new Query()
                {
                    Connection = connection
                };
                query.AddTable(new QuerySyntax.Table(RoleQueries.TableNames.roles, "role", null, null));
                query.AddJoin("role", RoleQueries.TableNames.roleDesktop, "desktops", null, r => r.tf["role.RoleID"] == r.tf["desktops.RoleID"]);
                query.AddFields(RoleQueries.QueryColumns.roleID, RoleQueries.QueryColumns.roleDisplayName, RoleQueries.QueryColumns.roleBrandingID);
                query.AddOrderBy(r => r.tf["role.DisplayName"]);

                // ToList runs the query while the connection is still open. A deferred Select
                // would enumerate only after the using block had disposed the connection.
                return query.Select(r => new string[] { r.tf["role.RoleID"].FetchString(), r.tf["role.DisplayName"].FetchString(), r.tf["desktops.BrandingID"].FetchString() }).ToList();
            }
        }

        /// <summary>
        /// Gathers, for every role, its branding id, a flag summary per branding record, and the
        /// theme of each styling record. The result fills a single client payload.
        /// </summary>
        public AllRoleBrandingStyleData GetAllRoleBrandingStyleData(ISessionContext session)
        {
            AllRoleBrandingStyleData data = new AllRoleBrandingStyleData();

            data.AllRolesWithBrandingID = GetRolesWithBranding(session);

            // Add branding options
            var brandingOptions = Meta.Readonly.GetAll<IBrandingOptions>(session);
            Dictionary<string, object> allRolesBrandingOptions = new Dictionary<string, object>();
            // When no branding records are returned, BrandingOptions on the result stays
            // unassigned.
            if (brandingOptions != null)
            {
                foreach (var option in brandingOptions)
                {
                    RoleUI roleUI = new RoleUI
                    {
                        BrandingID = option.BrandingID,
                        EnableMobileAnalystUI = option.EnableMobileAnalystUI,
                        EnableNewSSLandingPage = option.EnableNewSSLandingPage,
                        EnableNewUI = option.EnableNewUI,
                        SelfServiceRole = option.SelfServiceRole,
                        SSExtendedRole = option.SSExtendedRole
                    };

                    // Keyed by BrandingID; if the same id appears twice, the later record
                    // overwrites the earlier one.
                    allRolesBrandingOptions[option.BrandingID] = roleUI;
                }
                data.BrandingOptions = allRolesBrandingOptions;
            }

            // Add Branding UI style configuration
            var brandingSettings = LoadAllRolesStyleSetting(session);
            Dictionary<string, object> allRolesStyleSetting = new Dictionary<string, object>();
            if (brandingSettings != null)
            {
                foreach (var brandingSetting in brandingSettings)
                {
                    // Definition is decoded as dynamic JSON and only its uitheme member is kept.
                    ThemeSetting themeSetting = new ThemeSetting
                    {
                        RecId = brandingSetting.RecId,
                        ApplicationId = brandingSetting.StyleApplicationId,
                        RoleId = brandingSetting.RoleId,
                        Theme = System.Web.Helpers.Json.Decode(brandingSetting.Definition).uitheme
                    };

                    // Example key: role "Admin" with application id "App1" gives "Admin-App1". A
                    // later record with the same role and application replaces the earlier one.
                    allRolesStyleSetting[brandingSetting.RoleId + "-" + brandingSetting.StyleApplicationId] = themeSetting;
                }

                data.AllRolesStyleSetting = allRolesStyleSetting;
            }

            return data;
        }

        /// <summary>
        /// Reads every row of frs_def_styling into BrandingSetting objects, with ApplicationId
        /// mapped to StyleApplicationId.
        /// </summary>
        private static List<BrandingSetting> LoadAllRolesStyleSetting(ISessionContext sessionContext)
        {
            List<BrandingSetting> brandingSettings = new List<BrandingSetting>();

            using (Connection connection = new Connection(sessionContext))
            {
                Query query = new Query() { Connection = connection };
                query.AddTable("frs_def_styling");
                query.AddFields(
                        "RecId",
                        "Definition",
                        "ApplicationId",
                        "RoleId",
                        "OrgUnitId"
                    );

                // AddRange enumerates the query inside the using block, before the connection is
                // disposed.
                brandingSettings.AddRange(
                    query.Select(r => new BrandingSetting
                    {
                        RecId = r.tf["RecId"].FetchString(),
                        Definition = r.tf["Definition"].FetchString(),
                        StyleApplicationId = r.tf["ApplicationId"].FetchString(),
                        RoleId = r.tf["RoleId"].FetchString(),
                        OrgUnitId = r.tf["OrgUnitId"].FetchString()

                    }));
            }

            return brandingSettings;
        }

        /// <summary>
        /// Opens a connection only for the duration of the private overload.
        /// </summary>
        public IEnumerable<string> GetAllRolesIDs(ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                return GetAllRolesIDs(connection);
            }
        }

        /// <summary>
        /// Uses the caller's connection and materializes the ids with ToArray, so the result stays
        /// valid after that connection closes.
        /// </summary>
        private IEnumerable<string> GetAllRolesIDs(IConnection connection)
        {
            Query query = new Query()
            {
                Connection = connection
            };
            query.AddTables("Frs_def_role");
            query.AddFields("RoleID");

            return query.Select(rec => rec.tf["RoleID"].FetchString()).ToArray();
        }

        /// <summary>
        /// Returns every BrandingID. ToArray runs the query before the connection is disposed.
        /// </summary>
        public IEnumerable<string> GetAllBrandingIDs(ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                Query query = new Query()
                {
                    Connection = connection
                };
                query.AddTables("Frs_def_branding");
                query.AddFields("BrandingID");

                return query.Select(rec => rec.tf["BrandingID"].FetchString()).ToArray();
            }
        }

        /// <summary>
        /// Walks a row-condition group depth first: nested groups recurse, expressions are parsed
        /// and checked, and any other kind is skipped.
        /// </summary>
        public void ParseGroupRowCondition(IGroupRowCondition condition, string tableRef, ISessionContext context)
        {
            foreach (IRowConditionDefinition item in condition.Conditions)
            {
                if (item.Kind == RowConditionKind.Group)
                    ParseGroupRowCondition((IGroupRowCondition)item, tableRef, context);
                else if (item.Kind == RowConditionKind.Expression)
                    ParseExpressionRowCondition((ExpressionRowCondition)item, tableRef, context);
            }
        }

        /// <summary>
        /// Parses one row-condition expression against tableRef in the object-permission context
        /// and stores the parsed result on item. Every function it uses must be translatable to SQL
        /// and allowed in that context. Otherwise a UserInterfaceException is thrown.
        /// </summary>
        public void ParseExpressionRowCondition(ExpressionRowCondition item, string tableRef, ISessionContext context)
        {
            ExpressionStatus.Status status = new ExpressionStatus.Status(context, tableRef, null, null, null)
            {
                functionEvalContext = ExpressionFunction.EvalContext.ObjectPermissions,
                doDetailedValidation = false

            };

            // item.Expression is assigned before any check, so an item that later fails validation
            // still carries its parsed tree.
            item.Expression = ExpressionParser2.ParseExpression(item.ExpressionString, status);
            // Only the first missing field is named in the message, even when several are missing.
            if (status.missingFields.Count > 0)
            {
                throw new UserInterfaceException(S._E("Unable to parse expression {0}, missing field: {1}.", item.ExpressionString, status.missingFields.First()));
            }

            ExpressionUtils.Traverse(item.Expression.Tree, node =>
            {
                // Nodes that are not function calls are skipped, and the brace block below is only
                // a nested scope.
                if (!(node is IFunctionNode functionNode)) return;
                {
                    // The first check requires the function to be known either as a SQL function
                    // or as a supported legacy SQL function.
                    if (!SQLFunction.TryGet(functionNode.FunctionName, out var sqlFunction)
                    && !ExpressionLegacy.IsSupportedSqlFunction(functionNode.FunctionName)
                )
                    {
                        throw new UserInterfaceException(S._E("Function '{0}' is not supported in object permission expressions.", functionNode.FunctionName));
                    }

                    // If it's an unrecognized function, throw an error, otherwise allow the query to execute and raise any errors
                    if (!ExpressionFunction.IsSupportedFunction(functionNode.FunctionName, EvalContext.ObjectPermissions))
                    {
                        var functionInfo = ExpressionFunction.FindFunction(functionNode.FunctionName, includeHiddenFunctions: false);
                        // The message is chosen in this order: deprecated (with its notes, if
                        // any), then unknown when no function info is found, otherwise not
                        // supported in the ObjectPermissions context.
                        throw new UserInterfaceException(
                            functionInfo?.Deprecation == FunctionInfo.DeprecationStatus.IsDeprecated
                                ? S._E("Function '{0}' has been deprecated. {1}", functionNode.FunctionName, functionInfo.Notes ?? String.Empty)
                                : functionInfo == null
                                    ? S._E("Unknown function '{0}'.", functionNode.FunctionName)
                                    : S._E("Function '{0}' is not supported in {1} context.", functionNode.FunctionName, EvalContext.ObjectPermissions)
                        );
                    }
                }
            });

        }

        /// <summary>
        /// Saves a role from the editor. It validates all row conditions in the submitted policy,
        /// completes its module rights, optionally rebuilds branding on top of the Default
        /// branding, and then persists everything through UpdateRole.
        /// </summary>
        public RoleData SaveEditorRoleData(SaveRoleData data, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(data.RolePolicy))
                throw new ArgumentException(S._S("Role policy is empty."));

            // process the role policy pages with ObjectWorkspace
            AccessPolicyDefinition policy = JsonObject.JsonToObject<AccessPolicyDefinition>(data.RolePolicy);

            // Keys of BusinessObjectRowConditions are the table references the expressions are
            // parsed against.
            if (policy.BusinessObjectRowConditions != null)
            {
                foreach (KeyValuePair<string, RowConditionDefinition> item in policy.BusinessObjectRowConditions)
                {
                    if (item.Value.Kind == RowConditionKind.Group)
                        ParseGroupRowCondition((IGroupRowCondition)item.Value, item.Key, sessionContext);
                    else if (item.Value.Kind == RowConditionKind.Expression)
                        ParseExpressionRowCondition((ExpressionRowCondition)item.Value, item.Key, sessionContext);
                }
            }

            // ensure all modules are in the access policy
            policy.ModuleRights = new ModuleSecurityRegistry(sessionContext).GetCombinedData(policy.ModuleRights, true);

            // if defaults were loaded, inherit any defaults - except ui options at the moment we want to have User style options overwrite Default options
            if (!data.WindowOptions.OverwriteDefaultBrandingOptions)
            {
                Dictionary<string, object> uiOptions = new Dictionary<string, object>();

                // The Default branding is dereferenced without a null check below, so a "Default"
                // branding record must exist for this path.
                IBrandingOptions defaultBrandingOptions = Meta.Readonly.Get<IBrandingOptions>("Default", sessionContext);

                if (defaultBrandingOptions.UiOptions != null)
                {
                    foreach (KeyValuePair<string, object> item in defaultBrandingOptions.UiOptions)
                    {
                        uiOptions.Add(item.Key, item.Value);
                    }
                }

                // Merge uiOptions with non-null entry from defaultBrandingOptions to maintain one source of truth
                if (data.BrandingOptions.UiOptions != null)
                {
                    foreach (var entry in data.BrandingOptions.UiOptions)
                    {
                        if (uiOptions.ContainsKey(entry.Key))
                        {
                            uiOptions[entry.Key] = entry.Value;
                        }
                        else
                        {
                            uiOptions.Add(entry.Key, entry.Value);
                        }
                    }
                }

                // Merge with ui options
                data.BrandingOptions = GetEmptyBrandingOptions(data.BrandingOptions, defaultBrandingOptions, uiOptions, sessionContext);
            }

            RoleData roleData = new RoleData()
            {
                RoleID = data.RoleID,
                DisplayName = data.DisplayName,
                BrandingOptions = data.BrandingOptions,
                WindowOptions = data.WindowOptions,
                AccessPolicy = policy
            };

            UpdateRole(roleData, sessionContext);

            // do not pass back the policy
            roleData.AccessPolicy = null;

            return roleData;
        }

        /// <summary>
        /// Saves only the branding side of a role, in one of three cases. If the role's window
        /// options point to Default, its custom branding is deleted. If the branding id already
        /// exists, its UI options are updated. Otherwise a new branding is built from Default plus
        /// the role's values, stored, and linked to the role.
        /// </summary>
        public SaveRoleData SaveRoleBrandingData(SaveRoleData data, ISessionContext sessionContext)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                // Makes the window options carry the role's id, so the branding-id update is
                // applied to this role.
                data.WindowOptions.RoleID = data.RoleID;

                // The Default test looks at WindowOptions.BrandingID, while the two later branches
                // look up BrandingOptions.BrandingID.
                if (string.Equals(data.WindowOptions.BrandingID, "Default", StringComparison.OrdinalIgnoreCase))
                {
                    // update window options
                    UpdateRoleBrandingID(sessionContext, data.WindowOptions, connection);
                    // delete custom branding
                    DeleteBrandingById(data.BrandingOptions.BrandingID, sessionContext, connection);
                }
                else if (Meta.Readonly.Get<IBrandingOptions>(data.BrandingOptions.BrandingID, sessionContext) != null)
                {
                    ApplyFix_UpdateBrandingUIOptions(sessionContext, connection, data.BrandingOptions);
                }
                else
                {
                    // if defaults, do not pass default settings
                    Dictionary<string, object> uiOptions = new Dictionary<string, object>();

                    IBrandingOptions defaultBrandingOptions = Meta.Readonly.Get<IBrandingOptions>("Default", sessionContext);

                    if (defaultBrandingOptions.UiOptions != null)
                    {
                        foreach (KeyValuePair<string, object> item in defaultBrandingOptions.UiOptions)
                        {
                            uiOptions.Add(item.Key, item.Value);
                        }
                    }

                    // Merge uiOptions with non-null entry from defaultBrandingOptions to maintain one source of truth
                    if (data.BrandingOptions.UiOptions != null)
                    {
                        foreach (var entry in data.BrandingOptions.UiOptions)
                        {
                            if (uiOptions.ContainsKey(entry.Key))
                            {
                                uiOptions[entry.Key] = entry.Value;
                            }
                            else
                            {
                                uiOptions.Add(entry.Key, entry.Value);
                            }
                        }
                    }

                    // Merge with ui options
                    BrandingOptions emptyBrandingOption = GetEmptyBrandingOptions(data.BrandingOptions, defaultBrandingOptions, uiOptions, sessionContext);
                    // GetEmptyBrandingOptions took these flags from Default, so the role's
                    // submitted values are copied back. EnableMobileAnalystUI is copied here
                    // because that method never sets it.
                    emptyBrandingOption.EnableNewUI = data.BrandingOptions.EnableNewUI;
                    emptyBrandingOption.EnableMobileAnalystUI = data.BrandingOptions.EnableMobileAnalystUI;
                    emptyBrandingOption.EnableNewSSLandingPage = data.BrandingOptions.EnableNewSSLandingPage;
                    emptyBrandingOption.SelfServiceRole = data.BrandingOptions.SelfServiceRole;
                    emptyBrandingOption.SSExtendedRole = data.BrandingOptions.SSExtendedRole;

                    data.BrandingOptions = emptyBrandingOption;

                    // update branding options
                    data.BrandingOptions = SaveBranding(data.BrandingOptions, sessionContext, connection);

                    // update window branding id
                    UpdateRoleBrandingID(sessionContext, data.WindowOptions, connection);
                }
            }

            return data;
        }

        /// <summary>
        /// Opens and disposes its own connection around the connection-taking overload.
        /// </summary>
        public RoleData GetRoleWritable(string roleId, ISessionContext session)
        {
            using (IConnection connection = new Connection(session))
            {
                return GetRoleWritable(roleId, session, connection);
            }
        }
        /// <summary>
        /// Inserts a brand-new role with no source role, so no translation texts are copied.
        /// </summary>
        public void InsertRole(RoleData role, ISessionContext session, IConnection connection)
        {
            InsertRole(null /* original role Id for role editor's Save As function*/, role, session, connection);
        }
        /// <summary>
        /// Inserts a role on the caller's connection and leaves that connection open. originalRole
        /// is non-null only when cloning, and then its English desktop texts are copied into the
        /// new role's translation rows.
        /// </summary>
        public void InsertRole(string originalRole, RoleData role, ISessionContext session, IConnection connection)
        {
            ValidateRole(role, session);

            // Throws instead of overwriting when the id is already in use.
            if (RoleExists(role.RoleID, connection))
                throw new ArgumentException(string.Format(S._S("Role {0} already exists."), role.RoleID));

            // The logger is created before any row is written and records the insert at the end.
            RoleChangeLogger roleChangeLogger = new RoleChangeLogger(session.LoginID(), session.SessionId(), role.RoleID, role.DisplayName, connection);

            role.WindowOptions.RoleID = role.RoleID;

            var roleInsert = new Insert("Frs_def_role")
            {
                Connection = connection
            };

            string recId = ODB.NewGuid(session.ApplicationID());
            roleInsert.SetValue("RecId", recId);
            roleInsert.SetValue("RoleID", role.RoleID);
            // DesktopName is set to the role id, not to the display name.
            roleInsert.SetValue("DesktopName", role.RoleID);
            roleInsert.SetValue("DisplayName", role.DisplayName);
            roleInsert.SetValue("LastModDateTime", DateTime.UtcNow);
            roleInsert.Execute();

            // An empty language pack makes the translation rows be written for every supported
            // language pack.
            InsertRoleDesktopInTranslationTable(originalRole, string.Empty, role.RoleID, role.DisplayName, connection, session.ApplicationID());

            // A branding record is inserted only when the role does not use Default and no record
            // with that id exists. A role that names an existing branding shares it instead of
            // creating a copy.
            if (role.WindowOptions.BrandingID != "Default" &&
                Meta.Readonly.Get<IBrandingOptions>(role.BrandingOptions.BrandingID, session) == null)
                role.BrandingOptions = Meta.Writable.Insert(role.BrandingOptions, session, connection);
            role.WindowOptions = Meta.Writable.Insert(role.WindowOptions, session, connection);

            SecurityAdministration.SetRolePolicy(role.RoleID, role.AccessPolicy, session, connection);
            roleChangeLogger.LogInsert();
        }
        /// <summary>
        /// Variant of InsertRole for patch imports. A duplicate role id is reported as an error
        /// result instead of an exception, though ValidateRole can still throw. It keeps the
        /// incoming RecID and LastModified, writes with PatchInsert, and records a create entry in
        /// the change log. An empty result list means success.
        /// </summary>
        public IEnumerable<TransactionalResult> PatchInsertRole(RoleData role, ISessionContext session, IConnection outerConnection = null)
        {
            List<TransactionalResult> result = new List<TransactionalResult>();

            ValidateRole(role, session);

            // When no outer connection is given, one is opened here and disposed in the finally
            // block. A caller's connection is never disposed.
            IConnection connection = outerConnection ?? new Connection(session);

            try
            {
                if (RoleExists(role.RoleID, connection))
                {
                    result.Add(new TransactionalResult(TransactionalResult.TransactionalError, string.Format(S._S("Role {0} already exists."), role.RoleID)));
                    return result;
                }

                RoleChangeLogger roleChangeLogger = new RoleChangeLogger(session.LoginID(), session.SessionId(), role.RoleID, role.DisplayName, connection);

                role.WindowOptions.RoleID = role.RoleID;

                var roleInsert = new Insert("Frs_def_role")
                {
                    Connection = connection
                };

                // A supplied RecID is reused so the imported row keeps its identity. A new GUID is
                // generated only when it is empty.
                string recId = role.RecID;
                if (string.IsNullOrEmpty(recId))
                {
                    recId = ODB.NewGuid(session.ApplicationID());
                    roleInsert.SetValue("RecId", recId);
                }
                else
                {
                    roleInsert.SetValue("RecId", role.RecID);
                }
                roleInsert.SetValue("RoleID", role.RoleID);
                roleInsert.SetValue("DesktopName", role.RoleID);
                roleInsert.SetValue("DisplayName", role.DisplayName);
                // The timestamp comes from the incoming window options rather than the current
                // time.
                roleInsert.SetValue("LastModDateTime", role.WindowOptions.LastModified);
                roleInsert.Execute();

                // Unlike InsertRole, no source role is given, so only DisplayName is written to
                // the translation table.
                InsertRoleDesktopDisplayNameInTranslationTable(string.Empty, role.RoleID, role.DisplayName, connection, session.ApplicationID());

                if (role.WindowOptions.BrandingID != "Default" &&
                    Meta.Readonly.Get<IBrandingOptions>(role.BrandingOptions.BrandingID, session, connection) == null)
                    role.BrandingOptions = Meta.Writable.PatchInsert(role.BrandingOptions, session, connection);
                role.WindowOptions = Meta.Writable.PatchInsert(role.WindowOptions, session, connection);

                SecurityAdministration.SetRolePolicy(role.RoleID, role.AccessPolicy, session, connection);

                Dictionary<string, ChangeLogState> changes = new Dictionary<string, ChangeLogState>();

                // The role is read back after the policy is set, so the logged XML reflects the
                // stored state.
                XElement newStandardXml = MetadataStandardizer.NativeToStandard(GetRoleWritable(role.RoleID, session, connection));
                ChangeLogState oneChange = new ChangeLogState()
                {
                    ToLog = true,
                    OpType = "C",
                    ObjectId = role.RoleID,
                    ObjectType = MetadataType.Desktop.ToString(),
                    OldXml = null,
                    NewXml = newStandardXml
                };

                changes.Add(role.RoleID, oneChange);

                ChangeLogger.LogChangeLog(session, connection, changes);

                roleChangeLogger.LogInsert();
            }
            finally
            {
                if (outerConnection == null) { connection.Dispose(); }
            }

            return result;
        }

        /// <summary>
        /// Validates a role. RoleID must be non-empty. Changes from the Admin UI also need at least
        /// one tab that is visible and whose hidden expression is either absent or evaluates to
        /// false. For every source, tab titles may contain only letters, digits, punctuation,
        /// spaces and underscores.
        /// </summary>
        void ValidateRole(RoleData role, ISessionContext session)
        {
            if (string.IsNullOrEmpty(role.RoleID))
                throw new ArgumentException(S._S("A role name must be defined."));

            if (ChangeLogger.GetSourceInfoFromSessionContext(session).Source == ChangeLogger.AdminUi)
            {
                if (!role.WindowOptions.Workspaces.Any())
                {
                    throw new ArgumentException(S._S("A role {0} must have at least one top level tab.", role.RoleID));
                }

                // A tab counts only if tabVisible is true and its HiddenExpression is null or
                // evaluates to false, so a role whose only tab hides itself is rejected.
                if (!role.WindowOptions.Workspaces.Exists(tab =>
                    (tab.HiddenExpression == null || !(bool)ExpressionEvalContext.GetValue(tab.HiddenExpression, null, null, session, null, null, null, null, null, false, null)) && tab.tabVisible))
                {
                    throw new ArgumentException(
                        S._S("No tabs are available for this role {0}. Please add a Top Level Tab that is Available and Initially Visible.",
                            role.RoleID));
                }
            }

            // char.IsPunctuation accepts '-' and '.', but symbols such as '+' and '|' are not
            // punctuation. Example: "Home - Main" passes and "Home|Main" is rejected.
            WorkspaceConfig tabWithIncorrectName = role.WindowOptions.Workspaces.FirstOrDefault(t => t.tabTitle.Any(ch => !char.IsLetterOrDigit(ch)
                                                                                                            && !char.IsPunctuation(ch) && ch != ' ' && ch != '_'));
            if (tabWithIncorrectName != null)
            {
                throw new ArgumentException(
                    string.Format(CultureInfo.InvariantCulture,
                        S._S(
                            "Tab {0} has invalid name under role {1}: only letters, digits, punctuation, whitespace or underscore symbols are allowed."),
                        tabWithIncorrectName.tabTitle, role.RoleID));
            }
        }

        public void InsertRoleDesktopDisplayNameInTranslationTable(string languagePack, string roleId, string displayName, IConnection connection, string appId)
        {
            InsertRoleDesktopInTranslationTable(null, languagePack, roleId, displayName, connection, appId);
        }

        /// <summary>
        /// Builds the text set to write for the role's desktop. When originalRole is given, it
        /// copies that role's English texts and replaces DisplayName with the new name; otherwise
        /// only DisplayName is written. The texts go to one language pack, or to all supported
        /// packs when none is named.
        /// </summary>
        public void InsertRoleDesktopInTranslationTable(string originalRole, string languagePack, string roleId, string displayName, IConnection connection, string appId)
        {
            Dictionary<string, string> originalText = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(originalRole))
            {
                originalText = MetaDataTranslationTable.GetEnglishObjectTextAll("Frs_def_role_desktops", originalRole, connection);
                // The copied DisplayName is removed first, so the Add below does not clash with an
                // existing key.
                originalText.Remove("DisplayName");
            }
            originalText.Add("DisplayName", displayName);

            // If default language pack, then insert data for all languags. Other wise insert data for provided language pack
            if (string.IsNullOrEmpty(languagePack))
            {

                IEnumerable<string> supportedLanguagePackIds = LocalizationController.GetSupportedLanguagePackIds(connection, appId);
                foreach (var lngPackId in supportedLanguagePackIds)
                {
                    InsertRoleDesktopInTranslationTable(originalText, lngPackId, roleId, connection);
                }
            }
            else
            {
                InsertRoleDesktopInTranslationTable(originalText, languagePack, roleId, connection);
            }
        }


        /// <summary>
        /// Writes each text only if that language pack has no translation yet for this role and
        /// key. Repeated calls add no duplicate rows and never overwrite existing texts.
        /// </summary>
        private void InsertRoleDesktopInTranslationTable(Dictionary<string, string> originalText, string languagePack, string roleId, IConnection connection)
        {
            foreach (var obj in originalText)
            {
                // add object text item table first
                if (!MetaDataTranslationTable.CheckTranslationAlreadyExists(connection, languagePack, "Frs_def_role_desktops", roleId, obj.Key))
                {
                    using (InsertUpdate insert = MetaDataTranslationTable.InsertQuery(languagePack, "Frs_def_role_desktops", roleId, obj.Key, obj.Value, null, connection))
                    {
                        insert.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a custom branding and its logo attachment. "Default" (any case) is never
        /// deleted, and an unknown id does nothing. A connection is opened only when none is passed
        /// in, and only that one is disposed.
        /// </summary>
        public void DeleteBrandingById(string brandingId, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            if (!string.Equals(brandingId, "Default", StringComparison.OrdinalIgnoreCase))
            {
                IConnection connection = outerConnection ?? new Connection(sessionContext);
                try
                {
                    var brandingToDelete = Meta.Readonly.Get<IBrandingOptions>(brandingId, sessionContext, connection);
                    if (brandingToDelete != null)
                    {
                        if (!string.IsNullOrEmpty(brandingToDelete.LogoImage))
                        {
                            // The logo is stored as a database attachment and is removed before
                            // the branding metadata that references it.
                            AttachmentsController.DeleteAttachment(connection, null, new AttachmentEntity()
                            {
                                ID = brandingToDelete.LogoImage,
                                SessionContext = sessionContext,
                                SaveType = AttachmentsSaveType.Database
                            });
                        }

                        Meta.Writable.Delete<BrandingOptions>(brandingId, sessionContext, connection);
                    }
                }
                finally
                {
                    if (outerConnection == null) { connection.Dispose(); }
                }
            }
        }

        /// <summary>
        /// Accepts only the Default branding (any case) and either updates it or inserts it through
        /// SaveBranding.
        /// </summary>
        public void SaveDefaultBranding(BrandingOptions data, ISessionContext sessionContext)
        {
            if (!string.Equals(data.BrandingID, "Default", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(S._S("Can only save Default branding."));


            using (Connection connection = new Connection(sessionContext))
            {
                SaveBranding(data, sessionContext, connection);
            }
        }

        /// <summary>
        /// Updates the branding if it already exists, otherwise inserts it. When the logo changes
        /// from a non-empty value, the old logo attachment is deleted first. Example: existing logo
        /// "A" and new logo "B" delete "A"; existing empty and new "B" delete nothing.
        /// </summary>
        private BrandingOptions SaveBranding(BrandingOptions data, ISessionContext sessionContext, IConnection connection)
        {
            var existingData = Meta.Readonly.Get<IBrandingOptions>(data.BrandingID, sessionContext, null);

            if (existingData != null)
            {
                if (data.LogoImage != existingData.LogoImage && !string.IsNullOrEmpty(existingData.LogoImage))
                {
                    AttachmentsController.DeleteAttachment(connection, null, new AttachmentEntity()
                    {
                        ID = existingData.LogoImage,
                        SessionContext = sessionContext,
                        SaveType = AttachmentsSaveType.Database
                    });
                }

                return Meta.Writable.Update(data, sessionContext, connection);
            }

            return Meta.Writable.Insert(data, sessionContext, connection);
        }

        /// <summary>
        /// Same flow as SaveBranding, but the existing record is read on the given connection and
        /// the update uses PatchUpdate. Inserting still uses the regular Insert.
        /// </summary>
        private BrandingOptions PatchSaveBranding(BrandingOptions data, ISessionContext sessionContext, IConnection connection)
        {
            var existingData = Meta.Readonly.Get<IBrandingOptions>(data.BrandingID, sessionContext, connection);

            if (existingData != null)
            {
                if (data.LogoImage != existingData.LogoImage && !string.IsNullOrEmpty(existingData.LogoImage))
                {
                    AttachmentsController.DeleteAttachment(connection, null, new AttachmentEntity()
                    {
                        ID = existingData.LogoImage,
                        SessionContext = sessionContext,
                        SaveType = AttachmentsSaveType.Database
                    });
                }

                return Meta.Writable.PatchUpdate(data, sessionContext, connection);
            }

            return Meta.Writable.Insert(data, sessionContext, connection);
        }

        /// <summary>
        /// Creates a role from the editor and grants the current user's role access to it. It logs
        /// a create entry for the new role and an update entry for the granting role. With enhanced
        /// object permission on, admin roles get full default rights, and non-admin roles get a
        /// default policy backed up for their first save.
        /// </summary>
        public RoleData AddEditorRoleData(SaveRoleData data, ISessionContext sessionContext)
        {
            AccessPolicyDefinition policy;

            // A missing policy falls back to the standard new-role policy from GetNewAccessPolicy.
            if (data.RolePolicy != null)
                policy = JsonObject.JsonToObject<AccessPolicyDefinition>(data.RolePolicy);
            else
                policy = GetNewAccessPolicy();

            GlobalConstant enhancedPermissionGC = GlobalConstants.getGlobalConstantByName(
                                                                   "EnableEnhancedObjectPermission",
                                                                   sessionContext, false);
            // The feature counts as on only when the global constant exists and its value is
            // "True", compared case-insensitively.
            bool isEnhanceFeatureOn = enhancedPermissionGC != null && enhancedPermissionGC.Value.Equals("True", StringComparison.OrdinalIgnoreCase);

            policy.ModuleRights.TryGetValue("Fusion.Security.System", out ModuleRightsMetaData allowedSystemRight);
            // isAdmin requires the RunAdmin right to be exactly Allow.
            bool isAdmin = allowedSystemRight.ItemRights.ContainsKey("RunAdmin") &&
                            allowedSystemRight.ItemRights["RunAdmin"] == SecurityRight.Allow;

            if (isEnhanceFeatureOn && isAdmin)
            {
                policy.DefaultBusinessObjectRights = SecurityRight.RowFull;
                policy.DefaultBusinessObjectFieldRights = SecurityRight.ColumnFull;
            }

            RoleData roleData = new RoleData()
            {
                RoleID = data.RoleID,
                DisplayName = data.DisplayName,
                BrandingOptions = data.BrandingOptions,
                WindowOptions = data.WindowOptions,
                AccessPolicy = policy
            };
            using (Connection connection = new Connection(sessionContext))
            {
                InsertRole(roleData, sessionContext, connection);

                // Grant the logged in role the right to access the new role
                var loginUserRole = sessionContext.CurrentRole();

                // The granting role's XML is captured before its policy changes, so the log entry
                // has a real before state.
                XElement oldStandardXml = MetadataStandardizer.NativeToStandard(GetRoleWritable(loginUserRole, sessionContext, connection));

                var loggedInRolePolicy = SecurityAdministration.GetRolePolicy(loginUserRole, sessionContext, connection);
                // Adds the new role id to the current role's GrantAllowRoles so that role can
                // manage it.
                loggedInRolePolicy.GrantAllowRoles.Add(data.RoleID);
                SecurityAdministration.SetRolePolicy(loginUserRole, loggedInRolePolicy, sessionContext, connection);

                // Log for both the new role and the login user's role, this is to ensure they can work in the dev mode

                Dictionary<string, ChangeLogState> changes = new Dictionary<string, ChangeLogState>();
                // Add an id for the new role
                XElement newStandardXmlForNewRole = MetadataStandardizer.NativeToStandard(GetRoleWritable(data.RoleID, sessionContext, connection));
                ChangeLogState oneChangeForNewRole = new ChangeLogState()
                {
                    ToLog = true,
                    OpType = "C",
                    ObjectId = data.RoleID,
                    ObjectType = MetadataType.Desktop.ToString(),
                    OldXml = null,
                    NewXml = newStandardXmlForNewRole
                };
                changes.Add(data.RoleID, oneChangeForNewRole);

                // Update the id for the login user's role
                XElement newStandardXmlForLoginUserRole = MetadataStandardizer.NativeToStandard(GetRoleWritable(loginUserRole, sessionContext, connection));
                ChangeLogState oneChangeForloginUserRole = new ChangeLogState()
                {
                    ToLog = true,
                    OpType = "U",
                    ObjectId = loginUserRole,
                    ObjectType = MetadataType.Desktop.ToString(),
                    OldXml = oldStandardXml,
                    NewXml = newStandardXmlForLoginUserRole
                };
                changes.Add(loginUserRole, oneChangeForloginUserRole);

                // Both entries are written in one call: a create ("C") for the new role and an
                // update ("U") for the logged-in role.
                ChangeLogger.LogChangeLog(sessionContext, connection, changes);
            }

            // Runs after the connection is disposed. The backup is keyed by the window options'
            // RoleID, which InsertRole set to the new role id.
            if (isEnhanceFeatureOn && !isAdmin)
            {
                // Backup access policy so that it will be applied to all rows when the role is saved the first time.
                AccessPolicyDefinition accessPolicy = GetNewAccessPolicy();
                EnhanceAccessPolicy.BackupAccessPolicyDefinition(roleData.WindowOptions.RoleID, sessionContext, accessPolicy);
            }

            // The policy is removed from the returned object, as in SaveEditorRoleData.
            roleData.AccessPolicy = null;
            return roleData;
        }

        /// <summary>
        /// Copies a role under a new name. A custom branding gets a new GUID so it is inserted as a
        /// separate record; Default is shared. The method then copies translation texts, grant
        /// permissions held by other roles, saved searches and dashboard settings, and logs the
        /// changes. Quick-action scopes are copied last, after the connection is closed.
        /// </summary>
        public void CloneRole(string roleName, string newName, ISessionContext sessionContext)
        {
            // The source role is loaded on its own short-lived connection before the main one
            // opens.
            RoleData role = GetRoleWritable(roleName, sessionContext);

            using (Connection connection = new Connection(sessionContext))
            {
                if (role.BrandingOptions.BrandingID != "Default")
                {
                    role.BrandingOptions.BrandingID = ODB.NewGuid(sessionContext.ApplicationID());
                }

                role.RoleID = newName;
                role.DisplayName = newName;
                // Keeps the window options pointing at the new branding id and the new role id
                // before insertion.
                role.WindowOptions.BrandingID = role.BrandingOptions.BrandingID;
                role.WindowOptions.RoleID = role.RoleID;

                // Passing roleName as the original role copies its translation texts into the new
                // role's rows.
                InsertRole(roleName, role, sessionContext, connection);
                Dictionary<string, ChangeLogState> changesGrantPermissionOnOtherRoles = new Dictionary<string, ChangeLogState>();
                CloneGrantRolePermissions(roleName, newName, connection, sessionContext, changesGrantPermissionOnOtherRoles);
                CloneSavedSearchesDataFromRoleToRole(roleName, newName, sessionContext, connection);
                CloneDashboardSettingsFromRoleToRole(roleName, newName, connection, sessionContext);
                XElement newStandardXml = MetadataStandardizer.NativeToStandard(GetRoleWritable(newName, sessionContext, connection));
                ChangeLogState oneChange = new ChangeLogState()
                {
                    ToLog = true,
                    OpType = "C",
                    ObjectId = newName,
                    ObjectType = MetadataType.Desktop.ToString(),
                    OldXml = null,
                    NewXml = newStandardXml
                };
                Dictionary<string, ChangeLogState> changesForNewRole = new Dictionary<string, ChangeLogState>();
                changesForNewRole.Add(newName, oneChange);

                ChangeLogger.LogChangeLog(sessionContext, connection, changesForNewRole);
                // Grant updates on other roles are logged only if at least one role was changed.
                if (changesGrantPermissionOnOtherRoles.Count() > 0)
                {
                    ChangeLogger.LogChangeLog(sessionContext, connection, changesGrantPermissionOnOtherRoles);
                }
            }

            CloneQAFromRoleToRole(roleName, newName, sessionContext);
        }

        /// <summary>
        /// Every role that may grant fromRole, and does not yet grant toRole, gets toRole added,
        /// compared case-insensitively. Each change is saved and its before and after XML is added
        /// to the caller's dictionary for logging. Example: a role granting ["Analyst"] while
        /// cloning Analyst to "Analyst2" ends up granting both.
        /// </summary>
        private void CloneGrantRolePermissions(string fromRole, string toRole, IConnection connection, ISessionContext session, Dictionary<string, ChangeLogState> changesGrantPermissionOnOtherRoles)
        {
            var roleList = GetAllRolesIDs(connection);
            foreach (var wholeRole in roleList)
            {
                AccessPolicyDefinition permission = SecurityAdministration.GetRolePolicy(wholeRole, session, connection);
                if (permission != null
                                && permission.GrantAllowRoles != null
                                && permission.GrantAllowRoles.Contains(fromRole, StringComparer.OrdinalIgnoreCase)
                                && !permission.GrantAllowRoles.Contains(toRole, StringComparer.OrdinalIgnoreCase))
                {
                    permission.GrantAllowRoles.Add(toRole);
                    XElement oldStandardXml1 = MetadataStandardizer.NativeToStandard(GetRoleWritable(wholeRole, session, connection));
                    SecurityAdministration.SetRolePolicy(wholeRole, permission, session, connection);

                    XElement newStandardXml = MetadataStandardizer.NativeToStandard(GetRoleWritable(wholeRole, session, connection));
                    ChangeLogState oneChange = new ChangeLogState()
                    {
                        ToLog = true,
                        OpType = "U",
                        ObjectId = wholeRole,
                        ObjectType = MetadataType.Desktop.ToString(),
                        OldXml = oldStandardXml1,
                        NewXml = newStandardXml
                    };
                    changesGrantPermissionOnOtherRoles.Add(wholeRole, oneChange);
                }
            }
        }

        /// <summary>
        /// Adds toRole to the role scopes of every quick action published for fromRole. Actions are
        /// processed in parallel, and an exception from one action is caught and dropped so the
        /// others still run.
        /// </summary>
        private static void CloneQAFromRoleToRole(string fromRole, string toRole, ISessionContext sessionContext)
        {
            var actIds = QuickActionsController.GetAllQuickActionsPublishedForRole(fromRole, sessionContext);

            Parallel.ForEach(Meta.Readonly.GetAll<IQuickActionMetaData>(sessionContext, actIds.ToArray()), (act_obj) =>
            {
                try
                {
                    QuickActionMetaData cloned = act_obj.CloneToWritable();

                    // Actions that already include toRole, or that do not list fromRole, are left
                    // unchanged.
                    if (cloned.RoleScopes != null &&
                        cloned.RoleScopes.Contains(fromRole, StringComparer.OrdinalIgnoreCase) &&
                        !cloned.RoleScopes.Contains(toRole, StringComparer.OrdinalIgnoreCase))
                    {
                        cloned.RoleScopes.Add(toRole);
                        QuickActionsController.UpdateQuickAction(cloned, null, sessionContext);
                    }
                }
                catch (Exception)
                {

                }
            });
        }

        /// <summary>
        /// Joins tab titles with ", ". Example: tabs "Home" and "Incidents" give "Home, Incidents".
        /// A null object or null workspace list gives "".
        /// </summary>
        static string ExtractPages(IRoleWindowOptions md)
        {
            StringBuilder b = new StringBuilder();

            if (md != null && md.Workspaces != null)
                foreach (IWorkspaceConfig item in md.Workspaces)
                {
                    if (b.Length > 0)
                        b.Append(", ");
                    b.Append(item.tabTitle);
                }

            return b.ToString();
        }

        /// <summary>
        /// Same output as the interface overload, used where a writable RoleWindowOptions is at
        /// hand, as in the GetRoles details expression.
        /// </summary>
        static string ExtractPages(RoleWindowOptions md)
        {
            StringBuilder b = new StringBuilder();

            if (md != null && md.Workspaces != null)
                foreach (WorkspaceConfig item in md.Workspaces)
                {
                    if (b.Length > 0)
                        b.Append(", ");
                    b.Append(item.tabTitle);
                }

            return b.ToString();
        }

        /// <summary>
        /// Builds the permission part of the new-role editor payload: the default policy, or the
        /// enhanced one when the feature constant is "True". It also lists the business objects
        /// that have table metadata, each with its field names.
        /// </summary>
        static RolePermissionData GetNewRolePermissionData(IConnection connection, ISessionContext sessionContext)
        {
            RolePermissionData result = new RolePermissionData()
            {
                policy = GetNewAccessPolicy(),
                objects = GetBusinessObjects(connection),
                objectFields = new Dictionary<string, string[]>()
            };

            GlobalConstant enhancedPermissionGC = GlobalConstants.getGlobalConstantByName(
                                                                                            "EnableEnhancedObjectPermission",
                                                                                            sessionContext, false);
            if (enhancedPermissionGC != null && enhancedPermissionGC.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                result.policy = EnhanceAccessPolicy.AddDefaultBOPermission(sessionContext);
            }

            List<string> objectsToRemove = new List<string>();
            // Objects without metadata are only collected here and removed after the loop, because
            // removing while enumerating result.objects would fail.
            foreach (var obj in result.objects)
            {
                ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(obj, sessionContext);
                if (tableMetaData == null)
                {
                    objectsToRemove.Add(obj);
                }
                else
                {
                    string[] fields = new string[tableMetaData.Fields.Keys.Count()];
                    tableMetaData.Fields.Keys.ToArray().CopyTo(fields, 0);

                    // b.CompareTo(a) sorts in descending culture-aware order. Example: Age, City,
                    // Name become Name, City, Age.
                    Array.Sort(fields,
                        delegate (string a, string b)
                        {
                            return b.CompareTo(a);
                        });

                    result.objectFields.Add(obj, fields);
                }
            }

            foreach (var objectToRemove in objectsToRemove)
                result.objects.Remove(objectToRemove);

            return result;
        }

        /// <summary>
        /// Returns a new policy on each call, so callers can modify it freely. It grants full row
        /// and column rights by default and carries only the RunAdmin system right, set to Allow
        /// combined with NotDeletable. All other right and condition maps start empty.
        /// </summary>
        static AccessPolicyDefinition GetNewAccessPolicy()
        {
            var systemRights
                = new Dictionary<string, SecurityRight>()
                {
                    ["RunAdmin"] = SecurityRight.Allow | SecurityRight.NotDeletable
                };

            var moduleRights
                = new Dictionary<string, ModuleRightsMetaData>()
                {
                    ["Fusion.Security.System"] = new ModuleRightsMetaData() { ItemRights = systemRights }
                };

            AccessPolicyDefinition newPolicy
                = new AccessPolicyDefinition
                {
                    BusinessObjectRights = new Dictionary<string, BusinessObjectRightsMetaData>(),
                    BusinessObjectRowConditions = new Dictionary<string, RowConditionDefinition>(),
                    DefaultBusinessObjectFieldRights = SecurityRight.ColumnFull,
                    DefaultBusinessObjectRights = SecurityRight.RowFull,
                    ModuleRights = moduleRights,
                    PublishRights = new Dictionary<string, ModuleRightsMetaData>()
                };

            return newPolicy;
        }
    }
}
