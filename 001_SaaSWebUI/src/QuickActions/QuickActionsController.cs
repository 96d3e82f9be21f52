/*
 * Serves the quick-action screens: it lists, filters, reads, creates, updates, deletes and toggles
 * quick-action definitions, and supplies pick lists of fields, child objects, attachments, email
 * recipients and web-service operations for the action editor. Definitions are read through
 * DataLayer.Meta.Readonly and written through DataLayer.Meta.Writable or an injected registry and
 * repository. Create and update run the same chain: permission check, EnsureActionId,
 * LoadChildActionsContext, ValidateExpressions, ValidateQuickAction, then the store call and
 * AfterSaveQuickAction. Script actions are also linked to integration records by inserting rows
 * into the integration tables on one connection. Several methods read HttpContext.Current and so
 * need a live web request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using JsonReadWrite;
using SaaS.Shared.Collections.Extensions;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		/// <summary>
		/// Literal values for the showMode argument taken by the list methods below.
		/// </summary>
		public const string ShowModeOnlyTemplates= "onlyTemplates";
		public const string ShowModeExceptTemplates= "exceptTemplates";
		public const string ShowModeSingleQuickaction = "singleQuickaction";

		/// <summary>
		/// One heading and its recipient tokens. GetObjectEmailFields returns exactly one of these
		/// for a business object.
		/// </summary>
		public class RelatedPeople
		{
			public string displayName;
			public PersonReference[] Fields;
		}

		/// <summary>
		/// name is a token such as "[LinkField:Owner]Email" that the email editor stores.
		/// displayName is the text shown for it, such as "Owner(Email)".
		/// </summary>
		public class PersonReference
		{
			public string name;
			public string displayName;
		}

		/// <summary>
		/// One row per role, built by GetQuickActionScopes: id is the role name, role its display
		/// name, and enabled tells whether the current role may publish quick actions to it.
		/// </summary>
		public class RoleScopeData
		{
			public string id;
			public string role;
			public bool enabled;
		}

		/// <summary>
		/// Shape exchanged with the action editor. DeserializeAction produces it from the client
		/// JSON, and GetActionTransDefinition fills config, translations and the two permission
		/// flags for the client.
		/// </summary>
		public class ConfigWrapper
		{
			public MetaDataDefinition.Revisions.R1.QuickActionMetaData config;
			/// <summary>
			/// Starts as an empty list, so a wrapper built in code without translations never holds
			/// null here.
			/// </summary>
			public List<FieldTranslation> translations = new List<FieldTranslation>();
			public List<string> deletedFiles;
			public bool canDelete;
			public bool canUpdate;
			/// <summary>
			/// Names the table and rule when the action belongs to a business rule.
			/// </summary>
			public BusinessRuleWrapper businessRuleConfig;
		}

		public class BusinessRuleWrapper
		{
			public string tableRef;
			public string ruleName;
		}

		#region ==== Client functions ====

		private class CountedQuickActions
		{
            public string tableRef;
			public string designerName;
			public int ActionsCnt;
			public int TemplatesCnt;
		}

		/// <summary>
		///Transforms Dynamic action JSON definition: extracts dynamic parts and parses them into metadata, then serializes them back to string.
		/// NOTE: There's no additional validation here - i.e. if parsing JSON or expressions results in aan error, then this call
		/// will fail.
		/// </summary>
		/// <param name="jsonDef">JSON to parse</param>
		/// <param name="otherTableRef">Related additional business object (relationship) to business object table which action's relates to, which be included in expressions context</param>
		/// <param name="context">session context</param>
		/// <returns></returns>
		public static ConfigWrapper DeserializeAction(string jsonDef, string otherTableRef, ISessionContext context)
		{
			// The nested "config" object comes back as its own dictionary.
			// TryParseExpressionMetaDataProperty edits that inner dictionary in place, so
			// re-serializing the outer one picks up the change.
			var quickActionDictionary = JsonObject.JsonToDictionary(jsonDef);
			var hiddenExpressionParsed = TryParseExpressionMetaDataProperty(quickActionDictionary, "HiddenExpression", context, otherTableRef);
			var isDisabledExpressionParsed = TryParseExpressionMetaDataProperty(quickActionDictionary, "DisabledExpression", context, otherTableRef);
			// The JSON is rebuilt only when at least one expression string was replaced by its
			// parsed form. Otherwise the text received is deserialized unchanged.
			if(hiddenExpressionParsed || isDisabledExpressionParsed)
			{
				jsonDef = JsonObject.DictionaryToJson(quickActionDictionary);
			}
			return JsonSerializer.Instance.Deserialize<ConfigWrapper>(jsonDef);
		}

		/// <summary>
		/// Parses action expression property from meta-data under specified property name and mutates the source quickActionDictionary.
		/// </summary>
		/// <param name="quickActionDictionary">Entire quick action definition dictionary</param>
		/// <param name="propertyName">Expression property name in configuration under "config" element</param>
		/// <param name="sessionContext">Session context</param>
		/// <param name="otherTableRef">Related additional business object (relationship) to business object table which action's relates to, which be included in expressions context</param>
		private static bool TryParseExpressionMetaDataProperty(IReadOnlyDictionary<string, object> quickActionDictionary, string propertyName, ISessionContext sessionContext, string otherTableRef)
		{
			// A "config" value that is not an object, such as JSON null, makes this return false
			// instead of throwing.
			if(!(quickActionDictionary["config"] is IDictionary<string, object> configDefinitionDictionary))
			{
				return false;
			}

			// A table reference is needed because the expression is parsed against that business
			// object's fields.
			if(!configDefinitionDictionary.TryGetValue("TableRef", out var tableRef) || tableRef == null)
			{
				return false;
			}

			if(!configDefinitionDictionary.TryGetValue(propertyName, out var expService) || expService == null)
			{
				return false;
			}
			
			// A value that is already an object, for example a parsed tree sent back by the
			// client, is not a string, so it is left alone. This keeps a second pass from
			// re-parsing.
			string expression = expService as string;
			if(string.IsNullOrEmpty(expression))
			{
				return false;
			}

			// Call parse.
			var expressionStatus = new ExpressionStatus.Status(sessionContext, tableRef as string, otherTableRef, null, null);
			// Detailed validation is off here: this step only needs a tree. Full checking happens
			// later in ValidateExpressions when the action is saved.
			expressionStatus.doDetailedValidation = false;
			expressionStatus.functionEvalContext = ExpressionFunction.EvalContext.Default;
			var expressionParseResult = ExpressionParser2.ParseExpression(expression, expressionStatus);
			// A null tree is the only failure signal checked. The message carries the table, the
			// property and the raw text so the editor can show which expression failed.
			if(expressionParseResult.Tree == null)
			{
				throw new System.Exception(S._S("Unable to parse action expression in {0} {1}: {2}.", tableRef, propertyName, expression));
			}

			// The parse result is round-tripped through JSON so the stored value has the same
			// dictionary shape as the rest of the tree. The final Deserialize can then map it onto
			// the expression metadata type.
			configDefinitionDictionary[propertyName] = JsonObject.JsonToDictionary(JsonObject.ObjectToJson(expressionParseResult));
			return true;
		}

		/// <summary>
		/// Gets the actions/templates list (w ith pagination) which is assigned to the object and matches a list of keywords
		/// </summary>
		/// <param name="tableRef">The table ref.</param>
		/// <param name="showMode"> </param>
		/// <param name="OwnerId">The owner id.</param>
		/// <param name="showHidden">if set to <c>true</c> [show hidden].</param>
		/// <param name="forEdit">if set to <c>true</c> if the call provides a list for edit.</param>
		/// <param name="keys">The filter keywords.</param>
		/// <param name="context">The context.</param>
		/// <param name="actionType">If present, filter resulting actions by given action type</param>
		/// <returns></returns>
		public static List<ActionListItem> GetQuickActionsByKeywords(
			string tableRef,
			string showMode,
			string OwnerId,
			bool showHidden,
			bool forEdit,
			string keys,
			ISessionContext context,
			MetaDataDefinition.Revisions.R1.QuickActionType? actionType = null)
		{
			// A null keys string means no keyword filter. "open  ticket" splits into ["open",
			// "ticket"] because RemoveEmptyEntries drops the empty piece between the two spaces.
			return GetQuickActionsList(
				tableRef,
				showMode,
				true,
				OwnerId,
				showHidden,
				forEdit,
				context,
				keywords: (keys ?? string.Empty).Split(
					new [] { ' ' }, 
					System.StringSplitOptions.RemoveEmptyEntries),
				actionType: actionType);
		}

		/// <summary>
		/// Gets the list of actions and templates, which is assigned to the object (and/or personal)
		/// </summary>
		/// <param name="tableRef">The table reference.</param>
		/// <param name="showMode">All/templates only/non-templates only mode</param>
		/// <param name="OwnerId">ID of the person</param>
		/// <param name="showHidden">if set to <c>true</c> [show hidden - also show that are hidden in this current role].</param>
		/// <param name="forEdit">if set to if the call provides a list for edit <c>true</c> [for application layout editor].</param>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		public static List<ActionListItem> GetQuickActionsList(string tableRef, string showMode, string OwnerId, bool showHidden, bool forEdit, ISessionContext context)
		{
			// Same as the keyword variant, with an empty keyword argument.
			return GetQuickActionsList(tableRef, showMode, true, OwnerId, showHidden, forEdit, context, "");
		}

		/// <summary>
		/// Gets the list of social media quick actions, which is assigned to the object (and/or personal)
		/// </summary>
		/// <param name="tableRef">The table reference.</param>
		/// <param name="showmode">All/templates only/non-templates only mode</param>
		/// <param name="ownerId">ID of the person</param>
		/// <param name="showHidden">if set to <c>true</c> [show hidden - also show that are hidden in this current role].</param>
		/// <param name="forEdit">if set to if the call provides a list for edit <c>true</c> [for application layout editor].</param>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		public static List<ActionListItem> GetSocialQuickActionsList(
			string tableRef,
			string showmode,
			string ownerId, 
			bool showHidden,
			bool forEdit,
			ISessionContext context)
		{
			// Builds the full list first, then removes every entry that is not a social action.
			var quickActionList = GetQuickActionsList(
				tableRef,
				showmode, 
				true, 
				ownerId, 
				showHidden, 
				forEdit, 
				context, 
				""
			);

			// Walks from the end so RemoveAt only shifts items that were already visited. Going
			// forward would skip the item that moves into the removed slot.
			for (var j = quickActionList.Count - 1; j >= 0; j--)
			{
				var item = quickActionList[j];

				// A group is pruned member by member and is dropped only when none of its members
				// is social. A plain item is kept or dropped on its own.
				if (item is ActionGroup)
				{
					var group = item as ActionGroup;

					for (var i = group.Items.Count - 1; i >= 0; i--)
					{
						var qa = group.Items[i];
						// Each check loads the action's metadata, so this costs one metadata
						// lookup per listed action.
						if (!IsSocialQuickAction(qa.ActionId, context))
						{
							group.Items.RemoveAt(i);
						}
					}

					if (group.Items.Count == 0)
					{
						quickActionList.RemoveAt(j);
					}
				}
				else
				{
					if (!IsSocialQuickAction(item.ActionId, context))
					{
						quickActionList.RemoveAt(j);
					}
				}
			}

			return quickActionList;
		}

		/// <summary>
		/// Gets the available voice applications.
		/// </summary>
		/// <param name="context">The session context</param>
		/// <returns></returns>
		public static object GetVoiceApplications(ISessionContext context)
		{
			// Settings are stored per application (tenant), so each tenant points at its own voice
			// service.
			var tenantIpcmSettings = ServiceManagement.WebUI.Management.IpcmConfigStorage.GetConfig(context.ApplicationID());
			try
			{
				// The Uri constructor throws on a null, relative or malformed URL, which is how an
				// unconfigured tenant is detected here.
				new System.Uri(tenantIpcmSettings.Url);
			}
			catch (System.Exception ex)
			{
				new ServiceManager.Logging.LogAccess().LogInfo(ServiceManager.Logging.SubSystemID.ACTION, ServiceManager.Logging.LoggingContext.FromSessionContext(context), ex, $"IPCM not configured for {context.ApplicationID()}");
				// Configuration and call failures return a one-element array holding a translated
				// message instead of throwing. Callers get either the service's list or that
				// message array.
				return new[] { SaaS.WebUI.S._S("HEAT Voice has not been configured for your account. Please contact HEAT Software support if you need assistance in getting this feature configured.") };
			}
			
			var service = new SaaS.WebUI.IPCMServiceProxy.Click2Talk();

			try
			{
               // Credentials are set only when a login ID is stored. Otherwise the call goes out
               // without credentials.
               if (!string.IsNullOrEmpty(tenantIpcmSettings.LoginID))
	            {
	                var credentials = SaaS.Shared.Net.NetworkCredentialsHelper.CreateNetworkCredentials(tenantIpcmSettings.LoginID, tenantIpcmSettings.Password);
					service.Credentials = credentials;
	            }

				service.Url = tenantIpcmSettings.Url;						
				int svcStatus = 0;
				// The status returned through svcStatus is not inspected. Only a non-null list
				// counts as success.
				var applicationsList = service.GetApplicationsList(out svcStatus); 
				if (applicationsList != null) 
				{
					return applicationsList;
				}
			}
			catch (System.Exception ex)
			{
				new ServiceManager.Logging.LogAccess().LogInfo(ServiceManager.Logging.SubSystemID.ACTION, ServiceManager.Logging.LoggingContext.FromSessionContext(context), ex, $"Error executing IPCM call at {service.Url}");
				return new[]{SaaS.WebUI.S._S("An error occurred while attempting to communicate with IPCM to get the list of available Voice Applications. Please contact FrontRange Solutions support if the problem persists")};
			}

			// Reached when the service returned a null list without throwing.
			return null;
		}

		private static bool IsSendEmailQuickAction(MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData meta)
		{
			// An ActionType string that does not name a QuickActionType counts as "not email".
			if(!System.Enum.TryParse<MetaDataDefinition.Revisions.R1.QuickActionType>(meta.ActionType, out var executionFlags))
			{
				return false;
			}

			// True for a SendEmail action, or for a Composite whose non-null children include at
			// least one SendEmail. The out variable is reused for each child's parsed type.
			return executionFlags == MetaDataDefinition.Revisions.R1.QuickActionType.SendEmail ||
			       (executionFlags == MetaDataDefinition.Revisions.R1.QuickActionType.Composite &&
			       ((MetaDataDefinition.Revisions.R1.CompositeActionMetaData)meta).actions.Any(a =>
				       a != null && System.Enum.TryParse<MetaDataDefinition.Revisions.R1.QuickActionType>(a.ActionType, out executionFlags) &&
				       executionFlags == MetaDataDefinition.Revisions.R1.QuickActionType.SendEmail));
		}

		/// <summary>
		/// Builds a row for the all-actions grid. Only email-sending actions produce a row and
		/// every other action returns null. quickAction picks between the quick-action layout and
		/// the business-rule layout, and nContext is the session used to load the native-language
		/// copy.
		/// </summary>
		private static AllActionListItem BuildActionItem(MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData meta, bool quickAction, ISessionContext context, ISessionContext nContext)
		{
			if (!IsSendEmailQuickAction(meta))
			{
				return null;
			}
			
			MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData qaMetaNative = null;
			// With a non-default language pack, meta holds translated text. The same action is
			// then loaded again through nContext to get its untranslated group name.
			bool defaultLocale = context.IsDefaultLanguagePack();

			if (!defaultLocale)
			{
				 qaMetaNative = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(meta.Id , nContext); 
			}
			
			var groupName = meta.GroupName;
			// In the default locale pureGroupName takes the raw group name captured here, before
			// any "No Category" or "Business Rule" substitution below. Only the non-default
			// branches replace an empty value.
			var pureGroupName = defaultLocale ? groupName : qaMetaNative.GroupName;
			
			string roleIds = null;

			if (meta.RoleScopes != null && !meta.RoleScopes.IsNullOrEmpty())
			{
				// Joins the role scopes with "; ". For example, scopes ["Admin", "Analyst",
				// "Manager"] give "Admin; Analyst; Manager". No scopes leaves roleIds null for the
				// defaults below.
				for (var i = 0; meta.RoleScopes != null && i < meta.RoleScopes.Count; i++)
				{
					roleIds += meta.RoleScopes[i];
					if (i < meta.RoleScopes.Count - 1)
					{
						roleIds += "; ";
					}
				}
			}

			var modifiedBy = meta.ModifiedBy ?? "";
			System.DateTime? modifiedDateTime = default(System.DateTime?);

			if (quickAction)
			{
				// Creation details are read from the uncached definition, so the row shows the
				// stored values, not a cached copy.
				var qaMeta = QuickActionsHelper.GetActionDefinitionNoCache(meta.Id, context);
				var createdBy = qaMeta.CreatedBy ?? "";
				var createdDateTime = qaMeta.CreatedDateTime;
				modifiedDateTime = meta.LastModified;

				// Internal actions are labelled "Workflow" and user-built ones "Action". Without
				// role scopes they are shown as "System" or "Personal Use Only" in the same way.
				var actionType = meta.IsInternal ? S._S("Workflow") : S._S("Action");

			
				if (string.IsNullOrEmpty(roleIds))
				{
					roleIds = meta.IsInternal ? S._S("System") : S._S("Personal Use Only");
				}

				if (string.IsNullOrEmpty(groupName))
				{
					groupName = S._S("No Category");
				}

				if (!defaultLocale & string.IsNullOrEmpty(pureGroupName))
				{
					pureGroupName = S._S("No Category");
				}

				return new AllActionListItem
				{
					ActionId = new System.Guid(meta.Id),
					Name = meta.Name,
					Original = actionType,
					Type = meta.ActionType,
					GroupName = groupName,
					PureGroupName = pureGroupName,
					RoleIds = roleIds,
					CreatedBy = createdBy,
					CreatedDateTime = createdDateTime,
					ModifiedBy = modifiedBy,
					ModifiedDateTime = modifiedDateTime
				};
			}
			else
			{
				// The business-rule branch casts to the writable QuickActionMetaData to read
				// CreatedBy and CreatedDateTime.
				var businessRule = (MetaDataDefinition.Revisions.R1.QuickActionMetaData) meta;
				var businessRuleCreatedBy = businessRule.CreatedBy ?? "";
				var businessRuleCreatedDateTime = businessRule.CreatedDateTime;
				
			
				// A LastModified of year 1 is DateTime.MinValue, meaning it was never set. The
				// modified date then stays null instead of showing 0001-01-01.
				if (businessRule.LastModified.Year > 1)
				{
					modifiedDateTime = businessRule.LastModified;
				}

				// Business rules without scopes always show as "System", and an empty group falls
				// back to "Business Rule".
				if (string.IsNullOrEmpty(roleIds))
				{
					roleIds = S._S("System");
				}

				if (string.IsNullOrEmpty(groupName))
				{
					groupName = S._S("Business Rule");
				}

				if (!defaultLocale & string.IsNullOrEmpty(pureGroupName))
				{
					pureGroupName = S._S("Business Rule");
				}

				return new AllActionListItem
				{
					ActionId = new System.Guid(meta.Id),
					Name = meta.Name,
					Original = S._S("Business Rule"),
					Type = meta.ActionType,
					GroupName = groupName,
					PureGroupName = pureGroupName,
					RoleIds = roleIds,
					CreatedBy = businessRuleCreatedBy,
					CreatedDateTime = businessRuleCreatedDateTime,
					ModifiedBy = modifiedBy,
					ModifiedDateTime = modifiedDateTime
				};
			}
		}

		public static List<ActionListItem> GetBusinessRuleQuickActionsList(string tableRef, ISessionContext context)
		{
			// Uses the shared read-only metadata registry as the source.
			return GetBusinessRuleQuickActionsList(tableRef, context, DataLayer.Meta.Readonly);
		}

		public static List<string[]> GetQuickActionCategories(string tableRef, ISessionContext context)
		{
			using (var connection = new Connection(context))
			{
				var query = CreateQuery(tableRef, context, connection);
				// ToList runs inside the using block, so the query is read before the connection
				// is disposed. Returning the lazy Select would enumerate on a closed connection.
				return query.Select(
						r =>
						{
							return new[]
							{
								(string)query.TranslatedFieldValue(r,0)
							};
						})
					.Where(array => array.All(str => !string.IsNullOrWhiteSpace(str)))
					.ToList();
			}
		}
		
		public static List<System.Tuple<string, string>> GetQuickActionCategoriesWithTranslations(string tableRef, ISessionContext context)
		{
			using (var connection = new Connection(context))
			{
				var query = CreateQuery(tableRef, context, connection);
				return query.Select(
						r =>
						{
							// Pairs the stored GroupName with the translation read from column 0,
							// and keeps blank pairs, unlike GetQuickActionCategories.
							return new System.Tuple<string, string>(query.GetOriginalFieldValue(r, "GroupName"), query.GetTranslatedFieldValue(r,0, "Translation"));
						})
					.ToList();
			}
		}

		public static MetaDataDefinition.Revisions.R1.QuickActionMetaData GetActionDefinition(string actionId, ISessionContext context)
		{
			return GetActionDefinition(actionId, context, null);
		}

		public static MetaDataDefinition.Revisions.R1.QuickActionMetaData GetActionDefinition(string actionId, ISessionContext context,
			DataLayer.IConnection connection)
		{
			// The id is normalized first so lookups and the Id written back below use one
			// canonical form.
			actionId = actionId.NormalizeId();
			// A missing action yields null through the null-conditional call, and the method then
			// returns null.
			var action = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(actionId, context)?.CloneToWritable();
			if (action == null)
			{
				return null;
			}

			// The clone's Id is set to the normalized form, then any empty child ids get fresh
			// GUIDs before the client sees the definition.
			action.Id = actionId;
			EnsureActionId(action);
			QuickActionsHelper.PrepareClientData(action, context);
			return action;
		}

		public static MetaDataDefinition.Revisions.R1.QuickActionMetaData DeserializeActionType(string jsonDef, string actionType)
		{
            // The action type name selects the concrete metadata class, so type-specific
            // properties in the JSON are kept. A type that is not a QuickActionMetaData subclass
            // makes the as-cast return null.
            var typeByActionTypeName = MetaDataDefinition.Revisions.R1.QuickActionMetaData.GetRuntimeTypeByActionType(actionType);
            return JsonSerializer.Instance.Deserialize(jsonDef, typeByActionTypeName) as MetaDataDefinition.Revisions.R1.QuickActionMetaData; 
		}

		/// <summary>
		/// Returns the action definition in one object..
		/// </summary>
		/// <param name="actionId">The Id of the action.</param>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		public static ConfigWrapper GetActionTransDefinition(string actionId, ISessionContext context)
		{
			var fTranslations = new List<DataLayer.FieldTranslation>();
			// Reads the stored definition without the cache, so the editor sees the latest saved
			// state.
			var action = QuickActionsHelper.GetActionDefinitionNoCache(actionId, context);
			var properties = SaaS.ComponentConfigDefinition.SystemActionDef.GetRuntimeInstance(action).GetLocalizedProperties(context);
			string ownerId = actionId;
			var langPack = SaaS.WebUI.LocalizationController.GetObjectTranslations("Frs_def_quick_actions", ownerId, context);
			// Each localized property takes its language-pack entry. A property without one gets
			// an empty placeholder only if it is in DefaultLocalizedProperties, and is skipped
			// otherwise. For example, with entries for Name only and defaults Name and
			// Description, the result is Name's entry plus an empty Description.
			foreach (string property in properties)
			{
				DataLayer.FieldTranslation translation;
				if(!langPack.TryGetValue(property, out translation))
				{
					if (System.Array.IndexOf(SaaS.ComponentConfigDefinition.SystemActionDef.DefaultLocalizedProperties, property) >= 0)
						translation = new DataLayer.FieldTranslation { FieldName = property } ;
				}
				if (translation != null)
				{
					fTranslations.Add(translation);
				}
			}

			QuickActionsHelper.PrepareClientData(action, context);

			// Edit rights are checked against the action's owner, so personal and role-owned
			// actions can differ for the same user.
			var actionRight = HEAT.Permissions.Controllers.SystemPermissionController.GetObjectSecurityRight(DataLayer.Security.Authorization.SystemModule.Action, context, action.OwnerId);
			var canUpdate = actionRight.Edit || actionRight.GlobalEdit;
			var canDelete = CanUserDelete(action, context);
			return new ConfigWrapper
			{
				config = action,
				translations = fTranslations,
				canDelete = canDelete,
				canUpdate = canUpdate
			};
		}

		public static List<RoleScopeData> GetQuickActionScopes(string moduleName, ISessionContext context)
		{
			// Lists every role. Each row's enabled flag comes from the current role's publish
			// rights, where the key "all" enables every role.
			var roles = DataLayer.Security.Authorization.GetAllRoleNames(context, "");

			var qaPublishRights = GetCurrentRolePublishRights(context);
			return roles.Select(p => new RoleScopeData()
			{
				id = p.Name, role = p.DisplayName, enabled = qaPublishRights.ContainsKey("all") || qaPublishRights.ContainsKey(p.Name)
			}).ToList();
		}

		/// <summary>
		/// Checks the action publish rights. Empty collection of roles - applies for System option.
		/// </summary>
		/// <param name="roleScopes">The role ids.</param>
		/// <param name="context">The session context.</param>
		/// <returns></returns>
		public static bool CheckActionPublishPermissions(IEnumerable<string> roleScopes, ISessionContext context)
		{
			// Only scopes that are also application-design roles are checked. Any other id in
			// roleScopes is dropped by the join and never blocks publishing.
			var appDesignRoles = new AdminUI.Controllers.AppDesignRoleController().GetAllRolesIDs(context);
			var refinedRoleScopes = roleScopes.Join(
				appDesignRoles,
				rs => rs,
				er => er,
				(rs, er) => rs).ToArray();

			var qaRolePublishRights = GetCurrentRolePublishRights(context);
			// A synthesized "all" right (see GetCurrentRolePublishRights) allows any scope set.
			if (qaRolePublishRights.ContainsKey("all"))
			{
				return true;
			}
			
			// Each remaining scope must be a key in the publish rights. An empty scope list, the
			// System option, skips the loop and returns true.
			foreach (var role in refinedRoleScopes)
			{
				if (!qaRolePublishRights.ContainsKey(role))
				{
					return false;
				}
			}

			return true;
		}

		private static System.Collections.Generic.Dictionary<string, DataLayer.SecurityRight> GetCurrentRolePublishRights(ISessionContext context)
		{
			// Combines two policy entries of the current role into one rights dictionary keyed by
			// role name, or by "all".
			var role = context.CurrentRole();
			var permissionData = Services.ObjectPermissionsHelper.GetRolePermissionData(role, context);

			MetaDataDefinition.Revisions.R1.ReadOnly.IModuleRightsMetaData qaPublishRights = null;
			if (permissionData.policy.PublishRights != null)
			{
				// qaPublishRights stays null when the policy has no "Publish.QuickAction" entry.
				permissionData.policy.PublishRights.TryGetValue("Publish.QuickAction", out qaPublishRights);
			}
			MetaDataDefinition.Revisions.R1.ReadOnly.IModuleRightsMetaData updateAllPermission = new MetaDataDefinition.Revisions.R1.ModuleRightsMetaData();

			const string PUBLISH_WHEN_CREATING_TASKS = "Fusion.Security.AutoTasks";
			const string GLOBAL = "Global";
			// The Global item of the auto-tasks module right overrides the result whenever it is
			// present. With Create, a missing publish entry becomes {"all": Create}. Without
			// Create, publish rights are cleared. When the entry is absent, the publish rights are
			// used unchanged.
			if (permissionData.policy.ModuleRights != null &&
				permissionData.policy.ModuleRights.TryGetValue(PUBLISH_WHEN_CREATING_TASKS, out updateAllPermission) &&
				updateAllPermission.ItemRights.TryGetValue(GLOBAL, out var updateAllRight))
			{
				if (updateAllRight.HasFlag(DataLayer.SecurityRight.Create))
				{
					if (qaPublishRights == null)
					{ 
						var allPublishRights = new MetaDataDefinition.Revisions.R1.ModuleRightsMetaData();
						allPublishRights.ItemRights = new System.Collections.Generic.Dictionary<string, DataLayer.SecurityRight>();
						allPublishRights.ItemRights.Add("all", DataLayer.SecurityRight.Create);
						qaPublishRights = allPublishRights;
					}
				}
				else
				{
					qaPublishRights = null;
				}
			}

			// Never returns null: no rights gives an empty dictionary, which denies every scope
			// except in the empty-scope case.
			return qaPublishRights?.ItemRights ?? new System.Collections.Generic.Dictionary<string, DataLayer.SecurityRight>();
		}
	   
		/// <summary>
		/// Lists attachment targets reachable from a table, directly or through one intermediate
		/// relationship. Each row is [path key, attachment tableRef, label, source tableRef,
		/// level]. The level argument limits the recursion to depth 1.
		/// </summary>
		public static List<System.Array> GetAttachmentObjects(string sTableRef, string relKey,
			int level, ISessionContext context)
		{
			var result = new List<System.Array>();
			var table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(sTableRef, context);
			if (table != null)
			{
				foreach (string key in table.Relationships.Keys)
				{
					var rel = table.Relationships[key];
					var tableRef = key.TableRefFromRelationshipKey();
					if (tableRef.StartsWith("Attachment"))
					{
						// At level 0 the path is "sourceTable|relKey". At level 1 it is
						// "parentRelKey|relKey", so a client can follow the path through the
						// intermediate object. The label names the link used, as in "Incident (via
						// <relationship key>)".
						bool haveRelKey = !string.IsNullOrEmpty(relKey);
						result.Add(new object[]
						{
							(haveRelKey ? relKey : sTableRef) + "|" + key, tableRef,
							table.DesignerName + " (via " + (haveRelKey ? relKey : key) + ")", sTableRef,
							level
						});
					}
					else if (level < 1 &&
					         (rel.Implementation == MetaDataDefinition.Revisions.R1.RelationshipImplementation.Tag ||
					          (rel.Implementation == MetaDataDefinition.Revisions.R1.RelationshipImplementation.ForeignKey && rel.ForeignKey != null)))
					{
						// Only Tag relationships, or ForeignKey relationships with a defined key,
						// are followed, and only from level 0. Attachments two hops away are
						// therefore never listed.
						result.AddRange(GetAttachmentObjects(tableRef, key, 1, context));
					}
				}
			}

			return result;
		}

		public static IEnumerable<object[]> GetChildObjects(string sTableRef, bool directOnly, ISessionContext context)
		{
			var table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(sTableRef, context);
			if (table == null)
			{
				// An unknown table throws instead of returning an empty list.
				throw new System.InvalidOperationException(S._S("Business object not found: {0}", sTableRef));
			}

			var result = CollectTableChildObjects(table, directOnly, context);
			// A relation-type table also lists the children of its group table, so members inherit
			// the group's relationships.
			if (table.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.TableRelation)
			{
				table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(table.GetGroupTableRef(), context);
				result = result.Concat(CollectTableChildObjects(table, directOnly, context));
			}

			// Sorted by designer name at index 2. Rows are [key, tableRef, designerName, tag,
			// binding, displayName, hereCardinality] as built in CollectTableChildObjects.
			return result.OrderBy(r => r[2]).ToList();
		}

		/// <summary>
		/// Gets the child business objects, which are connect via many-to-many relationship.
		/// </summary>
		/// <param name="sTableRef">The business object table reference.</param>
		/// <param name="directOnly">if set to <c>true</c>, only direct relationship will be selected, otherwise all.</param>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		public static IEnumerable<object[]> GetManyToXRelationshipObjects(string sTableRef, bool directOnly, ISessionContext context)
		{
			// Keeps rows whose binding (index 4) is Tag and whose here-side cardinality (index 6)
			// is ManyToMany.
			return GetChildObjects(sTableRef, directOnly, context)
					.Where(relationship => (MetaDataDefinition.Revisions.R1.RelationshipBinding)relationship[4] == MetaDataDefinition.Revisions.R1.RelationshipBinding.Tag && (MetaDataDefinition.Revisions.R1.RelationshipCardinality)relationship[6] == MetaDataDefinition.Revisions.R1.RelationshipCardinality.ManyToMany)
					.OrderBy(r => r[2]).ToList();
		}

		public static IEnumerable<object[]> GetAllObjects(bool directOnly, ISessionContext context)
		{
			var tables = DataLayer.Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief>(context);
			var result = new List<object[]>();
			string[] prefixes = {"Audit_"};

			// Tables whose ref starts with "Audit_" are left out. Rows are [TableRef, DisplayName,
			// DesignerName], sorted by designer name.
			tables.Where(tmeta => !prefixes.Any(prefix => tmeta.TableRef.StartsWith(prefix)))
				.ForEach(tmeta =>
				{
					result.Add(new object[]
					{
						tmeta.TableRef,
						tmeta.DisplayName,
						tmeta.DesignerName
					});
				});

			return result.OrderBy(r => r[2]).ToList();
		}

		/// <summary>
		/// Return child objects which are allowed in Update Object quick action.
		/// </summary>
		/// <param name="sTableRef"></param>
		/// <param name="context"></param>
		/// <returns></returns>
		public static IEnumerable<object[]> GetChildObjectsForUpdate(string sTableRef, ISessionContext context)
		{
			return GetChildObjects(sTableRef, false, context);
		}

		public static List<System.Array> GetObjectEditableFieldsEx(string tableRef, ISessionContext context)
		{
			// Reads HttpContext.Current, so this works only during a web request.
			var httpContextCore = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);

			// A field whose search type is time, binary, password or empty is never offered for
			// editing.
			string[] hiddenTypes = {"time", "binary", "password", ""};
			if (string.IsNullOrEmpty(tableRef))
			{
				return new List<System.Array>();
			}

			var objectTable = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
			if (objectTable == null)
			{
				return new List<System.Array>();
			}

			var ruleMetaData = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData>(tableRef, context);
			var autofill =  ruleMetaData.AutoFill;
			var result = new List<System.Array>();

			foreach (var field in objectTable.Fields.Values)
			{
				var type = HEAT.ObjectMatching.Controllers.SearchController.GetSearchFieldType(field, objectTable, httpContextCore.Request);
				// Foreign-key fields are always reported as "link", whatever search type they had.
				if (field.FieldType == MetaDataDefinition.Revisions.R1.FieldType.ForeignKey)
				{
					type = "link";
				}

				// Status-flag fields are excluded. Of the rest, only Char fields and fields typed
				// list, currency or link become rows of [name, display name or name, type, length,
				// display-as text].
				if (!hiddenTypes.Contains(type) && ( field.FieldType != MetaDataDefinition.Revisions.R1.FieldType.StatusFlag))
				{
					if (field.FieldType == MetaDataDefinition.Revisions.R1.FieldType.Char || (field.FieldType == MetaDataDefinition.Revisions.R1.FieldType.ForeignKey && field.FieldType == MetaDataDefinition.Revisions.R1.FieldType.Integer) || 
						type == "list" ||
						type == "currency" || type == "link")
					{
						string[] row = {field.FieldName, field.DisplayName != null ? field.DisplayName : field.FieldName,
							type, field.Length.ToString(),
							DataLayer.Designers.DesignerFieldValue.GetDisplayAs(field.FieldName, field.DisplayName)};
						result.Add(row);
					}
				}
			}

			// Sorted by the display column at index 1.
			result.Sort((x, y) => (x.GetValue(1) as string).CompareTo((y.GetValue(1) as string)));

			return result;
		}

		public static List<System.Array> GetObjectEditableFields(string tableRef, ISessionContext context)
		{
			var httpContextCore = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);

			if (string.IsNullOrEmpty(tableRef))
			{
				return new List<System.Array>();
			}

			var table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
			var result = new List<System.Array>();

			if (table != null)
			{
				// Starts from the designer-allowed fields, drops currency component fields and
				// fields with no search type. Each row also carries the field's Unique flag as a
				// sixth column.
				result.AddRange(SaaS.WebUI.Services.DesignerHelper.GetAllowedFields(table.Fields.Values).Where(field => !DataLayer.CurrencyController.IsCurrencyComponentField(field)).
					// this uses old search meta data because fields on the table may not be in the read-only cache.
					Select(field => new { field, type = HEAT.ObjectMatching.Controllers.SearchController.GetSearchFieldType(field, table, httpContextCore.Request) }).
					Where(a => !string.IsNullOrEmpty(a.type)).
					Select(a => new string[] { a.field.FieldName, a.field.DisplayName != null ? a.field.DisplayName : a.field.FieldName, a.type, a.field.Length.ToString(), DataLayer.Designers.DesignerFieldValue.GetDisplayAs(a.field.FieldName, a.field.DisplayName), a.field.Unique.ToString() }));
			}

			result.Sort((x, y) => (x.GetValue(1) as string).CompareTo((y.GetValue(1) as string)));

			return result;
		}

		public static List<System.Array> GetObjectFields(string tableRef, ISessionContext context)
		{
			var httpContextCore = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);

			// Unlike the editable variants, every field with a search type is listed and
			// DisplayName is passed through as stored.
			var table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
			var result = new List<System.Array>();

			if (table != null)
			{
				// this uses old search meta data because fields on the table may not be in the read-only cache.
				result.AddRange(table.Fields.Values.
				Select(field => new { field, type = HEAT.ObjectMatching.Controllers.SearchController.GetSearchFieldType(field, table, httpContextCore.Request) }).
				Where(a => !string.IsNullOrEmpty(a.type)).
				Select(a => new string[] { a.field.FieldName, a.field.DisplayName, a.type, DataLayer.Designers.DesignerFieldValue.GetDisplayAs(a.field.FieldName, a.field.DisplayName) }));
			}

			result.Sort((x, y) => (x.GetValue(1) as string).CompareTo((y.GetValue(1) as string)));

			return result;
		}

		/// <summary>
		/// Builds the email-recipient choices for a table as one RelatedPeople group whose tokens
		/// are [LinkField:F]E, [ValidatedField:F]E or [relTable.tag]E, where E is an
		/// email-annotated field.
		/// </summary>
		public static IEnumerable<RelatedPeople> GetObjectEmailFields(string tableRef, ISessionContext context)
		{
			var result = new List<RelatedPeople>();
			var table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(
				tableRef, context);
			if (table == null)
			{
				return result;
			}

			var integration = new DataLayer.IdentityStore(context);
			// Contact tables are the identity store's contact table, matched case-insensitively,
			// plus its contract views when an identity store exists.
			var contactTableRefs = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { integration.IdentitystoreInfo.ContactStoreTableRef };
			if (integration.Exists)
			{
				contactTableRefs.AddRange(
					DataLayer.CompositeObjects.CompositeContractController.GetContractViews(
						integration.IdentitystoreInfo.ContactStoreTableRef, context));
			}

			var userTableRef = integration.CurrentUserTableRef;
			// Email fields are read from the current user table and from "StandardUserTeam#".
			// Links to a contact table pair with the first set, and links to StandardUserTeam#
			// with the second.
			var contactFields = GetTableEmailFields(userTableRef, context);
			var currentUserFields = GetTableEmailFields("StandardUserTeam#", context);

			// related fields from current record
			var allFileds = new List<PersonReference>();
			// Every link field that points at a contact table yields one token per email field.
			// For example, a link field Owner and email fields Email and AltEmail give
			// "[LinkField:Owner]Email" and "[LinkField:Owner]AltEmail".
			allFileds.AddRange(table.Fields.Where(
				f => f.Value.Link != null && contactTableRefs.Contains(f.Value.Link.LinkTableRef)).
				SelectMany(f => contactFields.Select(
					f2 => new PersonReference
					{
						name = "[LinkField:" + f.Key + "]" + f2.Key,
						displayName = f.Value.DisplayName + "(" + f2.Value + ")"
					})));

			allFileds.AddRange(table.Fields.Where(f => f.Value.Link != null && string.Equals(f.Value.Link.LinkTableRef, "StandardUserTeam#", System.StringComparison.OrdinalIgnoreCase)).
				SelectMany(f => currentUserFields.Select(f2 => new PersonReference
				{
					name = "[LinkField:" + f.Key + "]" + f2.Key,
					displayName = f.Value.DisplayName + "(" + f2.Value + ")"
				})));

			// Validated fields follow the same rule, using the validation list's table to decide
			// which email-field set applies.
			foreach (var valField in table.ValidatedFields)
			{
				var validator = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(valField.Value.ValidatorRef, context);
				if (contactTableRefs.Contains(validator.TableRef))
				{
					allFileds.AddRange(contactFields.Select(f => new PersonReference
					{
						name = "[ValidatedField:" + valField.Key + "]" + f.Key,
						displayName = table.Fields[valField.Key].DisplayName + "(" + f.Value + ")"
					}));
				}
				else if (string.Equals(validator.TableRef, "StandardUserTeam#", System.StringComparison.OrdinalIgnoreCase))
				{
					allFileds.AddRange(currentUserFields.Select(f => new PersonReference
					{
						name = "[ValidatedField:" + valField.Key + "]" + f.Key,
						displayName = table.Fields[valField.Key].DisplayName + "(" + f.Value + ")"
					}));
				}
			}

			// related fields via relationship
			var simpleRelationshipsSelected = new System.Collections.Generic.HashSet<string>();
			// Only Tag relationships that are many-to-many on both sides and end at a contact
			// table qualify. A relationship designer name already used is skipped, so each name
			// appears once.
			foreach (var p in
				table.Relationships.Where(
					p =>
						!simpleRelationshipsSelected.Contains(p.Value.DesignerName) &&
						p.Value.Implementation == MetaDataDefinition.Revisions.R1.RelationshipImplementation.Tag &&
						p.Value.HereCardinality == MetaDataDefinition.Revisions.R1.RelationshipCardinality.ManyToMany &&
						p.Value.ThereCardinality == MetaDataDefinition.Revisions.R1.RelationshipCardinality.ManyToMany &&
						contactTableRefs.Contains(p.Key.TableRefFromRelationshipKey())))
			{
				var relTableRef = p.Key.TableRefFromRelationshipKey();

				var relTable = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(
					relTableRef, context);
				if (relTable == null)
				{
					continue;
				}

				// Only the first field of the related table that is also an email field is used,
				// so each relationship contributes at most one token.
				var firstField =
					relTable.Fields.Keys.FirstOrDefault(
						f => contactFields.ContainsKey(f));

				if (firstField == null)
				{
					continue;
				}

				var relationship = p.Value;
				simpleRelationshipsSelected.Add(relationship.DesignerName);

				allFileds.Add(
					new PersonReference
					{
						name = string.Format("[{0}.{1}]{2}", relTableRef, relationship.Tag, firstField),
						displayName =
							string.Format(
								"{0}.{1} via {2}", relTable.DesignerName, relTable.Fields[firstField].DisplayName,
								relationship.DesignerName)
					});
			}

			var relatedPeopleDisplay = new RelatedPeople
			{
				displayName = GetRelatedPeopleDisplayName(table, context),
				Fields = allFileds.ToArray()
			};

			// The result always holds exactly one group once the table exists. A missing table
			// gives an empty list.
			result.Add(relatedPeopleDisplay);

			return result;
		}

		private static System.Collections.Generic.Dictionary<string, string> GetTableEmailFields(string tableRef, ISessionContext context)
		{
			// A field counts as an email field when its annotations contain the Email kind's name.
			// The returned map goes from field name to display name.
			string emailAnnotation = MetaDataDefinition.Revisions.R1.FieldAnnotationKind.Email.ToString();
			var table =
				DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(
					tableRef, context);
			if (table != null)
			{
				return table.Fields.Where(f => f.Value.Annotations != null && f.Value.Annotations.ContainsKey(emailAnnotation)).ToDictionary(f => f.Key, f => f.Value.DisplayName);
			}
			return new Dictionary<string, string>();
		}

		private static string GetRelatedPeopleDisplayName(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table, ISessionContext context)
		{
			// With a non-default language pack, known tables get fixed heading texts so each has
			// its own translation entry. Any other table, and the default pack, use the formatted
			// display-name text.
			if (!context.IsDefaultLanguagePack())
			{
				switch (table.TableRef)
				{
					case "Incident#":
						return S._S("Contacts linked to Incident via");
					case "Change#":
						return S._S("Contacts linked to Change via");
					case "ServiceReq#":
						return S._S("Contacts linked to Service Request via");
					case "Frs_Prj_Risk#":
						return S._S("Contacts linked to Risk via");
					case "Frs_Prj_Issue#":
						return S._S("Contacts linked to Issue via");
					case "Task#WorkOrder":
						return S._S("Contacts linked to External Task via");
					case "Task#Assignment#":
						return S._S("Contacts linked to Assignment via");
					case "ReleaseProject#":
						return S._S("Contacts linked to Release via");
					case "ReleaseMilestone#":
						return S._S("Contacts linked to Milestone via");
					case "Problem#":
						return S._S("Contacts linked to Problem via");
					case "Journal#RemoteControlSession":
						return S._S("Contacts linked to Remote Control Session via");
					case "Frs_Project#":
						return S._S("Contacts linked to Project via");
					case "Frs_Portfolio#":
						return S._S("Contacts linked to Portfolio via");
					case "FRS_Knowledge#Reference":
						return S._S("Contacts linked to Reference via");
					case "FRS_Knowledge#QandA":
						return S._S("Contacts linked to Q & A via");
					case "FRS_Knowledge#Patch":
						return S._S("Contacts linked to Patch via");
					case "FRS_Knowledge#IssueResolution":
						return S._S("Contacts linked to Issue and Resolution via");
					case "FRS_Knowledge#ErrorMessage":
						return S._S("Contacts linked to Error Message via");
					case "FRS_Knowledge#Document":
						return S._S("Contacts linked to Document via");
					case "FRS_HC_CallLog#":
						return S._S("Contacts linked to HEAT Call Log via");
					case "FRS_DSM_Request#ProvisionComputer":
						return S._S("Contacts linked to Provision Computer via");
					default:
						return S._S("Contacts linked to {0} via", table.DisplayName);
				}
			}

			return S._S("Contacts linked to {0} via", table.DisplayName);
		}

		private static string ToId(string s)
		{
			// Maps only the exact text "RecId" to "recId", and returns any other string unchanged.
			return (s.Equals("RecId")) ? "recId" : s;
		}

		public static object FindCustomObjectsContext(
			string formDefName, string controlName, ISessionContext sessionContext)
		{
			// The result holds "ctabs" for the address-book tab list, plus one entry per tab with
			// an entity, keyed by the tab's "object" value. Two tabs with the same object value
			// would make Hashtable.Add throw.
			var controlTable = new System.Collections.Hashtable();
			var addressBookMeta = SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.GetAddressBookMeta( formDefName, controlName, sessionContext);
			var enumerable = addressBookMeta as System.Collections.Generic.IList<object> ?? addressBookMeta.ToList();
			if (addressBookMeta != null && enumerable.Any())
			{
				controlTable.Add("ctabs", addressBookMeta);

				foreach (System.Collections.Hashtable ctab in enumerable)
				{
					var parameters = new List<string>();
					var entity = ctab["entity"];
					object entityLinkVariable = ctab["object"];
					var columns = (System.Collections.Generic.List<object>)ctab["fields"];
					// Queries each tab's listed field names plus RecId, so every returned row can
					// be linked back to its record.
					parameters.AddRange(columns.Cast<System.Collections.Hashtable>().Select(cc => (string)cc["name"]));
					parameters.Add("RecId");
					if (entity != null)
					{
						var customObject = FindAddressBookCustomObject((string)entity,
							parameters.ToArray(), null, sessionContext);
						controlTable.Add(entityLinkVariable, customObject);
					}
				}
			}

			return controlTable;
		}

		public static object FindAddressBookCustomObject(string entity, string[] columns,
			string value, ISessionContext sessionContext)
		{
			// Empty column names are removed first. The first remaining column orders the query.
			columns = columns.Where(col => !string.IsNullOrEmpty(col)).ToArray();

			using (var connection = new Connection(sessionContext))
			{
				ObjectTable table;
				var objQuery = new ObjectQuery(sessionContext)
				{
					Connection = connection
				};

				table = objQuery.AddTable(entity);
				objQuery.AddFields(table.TableKey, columns);
				objQuery.AddOrderBy((r) => r.of[table, columns[0]]);
				// The query returns at most 100 distinct rows.
				objQuery.Top = 100;
				objQuery.Distinct = true;
				if (!string.IsNullOrEmpty(value))
				{
					// A search value is wrapped as "%value%" for a contains match, and
					// ProcessColumns is called with a null result list before the call that fills
					// the result. Without a value, only the filling call runs.
					value = "%" + value + "%";
					ProcessColumns(table.TableKey, null, objQuery, columns, value);
				}

				var result = new List<object>();
				ProcessColumns(table.TableKey, result, objQuery, columns, value);

				return result;
			}
		}

		public static  List<System.Array> ParseWSDL(string wsdlUrl, ISessionContext context)
		{
			return ParseWSDLFile(wsdlUrl, null, context);
		}

		public static List<System.Array> ParseWSDLUseBasicAuth(string wsdlUrl, string userName, string password,
			string domainName, ISessionContext context)
		{
			// Basic-auth variant: the user name, password and domain become a NetworkCredential
			// for the WSDL download.
			var credential = new System.Net.NetworkCredential(userName, password, domainName);
			return ParseWSDLFile(wsdlUrl, credential, context);
		}

		private static string EvaluateUrl(string wsdlUrl, ISessionContext context)
		{
			
			// Static expressions in the URL are resolved first. When tenant ids are not required
			// in URLs, the tenant host is then applied to the address.
			wsdlUrl = HEAT.ServiceHelpers.WebService.WebServiceHelper.ResolveStaticExpression(wsdlUrl, context);

			if (!GlobalSettings.RequireTenantIdInURL)
				wsdlUrl = HEAT.ServiceHelpers.WebService.WebServiceHelper.ProcessTenantHost(wsdlUrl, context);
			return wsdlUrl;
		}
		private static System.Collections.Generic.List<System.Array> ParseWSDLFile(string wsdlUrl, System.Net.NetworkCredential credential, ISessionContext context)
		{
			return ParseWSDLFile(EvaluateUrl(wsdlUrl, context), credential);
		}

		private static System.Collections.Generic.List<System.Array> ParseWSDLFile(string wsdlUrl, System.Net.NetworkCredential credential)
		{
			var webServiceTable = new List<System.Array>();

			// Any entry stored in the AppDomain under the lower-cased URL is cleared, so each
			// parse reads the document again.
			if (System.AppDomain.CurrentDomain.GetData(wsdlUrl.ToLower()) != null)
			{
				System.AppDomain.CurrentDomain.SetData(wsdlUrl.ToLower(), null);
			}

			try
			{

				// Returns rows of [serviceName, operations], where each operation row is [name,
				// input parameters, output parameters]. Keys are compared case-insensitively, so a
				// service name is listed once.
				var serviceToOperationListDictionary = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Array>>(System.StringComparer.InvariantCultureIgnoreCase);
				var serviceDes = FrontRange.Integration.DynamicWebService.ServiceDescriptionExt.ReadEx(wsdlUrl, credential);
				foreach (System.Web.Services.Description.Service service in serviceDes.Services)
				{
					if (!serviceToOperationListDictionary.ContainsKey(service.Name))
					{
						var operationList = new List<System.Array>();
						webServiceTable.Add(new object[] { service.Name, operationList });
						serviceToOperationListDictionary.Add(service.Name, operationList);
						// Operations are read from the first port type of the description for
						// every service.
						foreach (System.Web.Services.Description.Operation operation in serviceDes.PortTypes[0].Operations)
						{
							string inMessage = operation.Messages.Input.Message.Name;
							var webMethodParamList = GetParameters(serviceDes.Types, serviceDes.Messages[inMessage].Parts);
							List<MetaDataDefinition.Revisions.R1.WSParameterValue> webMethodReturnList = null;
							if (operation.Messages.Output != null)
							{
								var outMessage = operation.Messages.Output.Message.Name;
                                
								webMethodReturnList = GetParameters(serviceDes.Types, serviceDes.Messages[outMessage].Parts);
							}
							else
							{
								// One-way operations have no output message and get an empty
								// return list instead of null.
								webMethodReturnList = new List<MetaDataDefinition.Revisions.R1.WSParameterValue>();
							}

							operationList.Add(new object[] { operation.Name, webMethodParamList, webMethodReturnList });

						}
					}
				}

				// For WCF endpoints the contracts are imported as well. This adds alias rows that
				// share the operation list of the matching WSDL document.
				if (FrontRange.Integration.DynamicWebService.ProxyGeneratorFactory.GetType(wsdlUrl) == FrontRange.Integration.DynamicWebService.ProxyGeneratorFactory.WebserviceType.WCF)
				{
					System.ServiceModel.Description.WsdlImporter importer;
					if (credential != null)
						importer = FrontRange.Integration.DynamicWebService.ServiceDescriptionExt.GetWsdlImporter(wsdlUrl, credential);
					else
						importer = FrontRange.Integration.DynamicWebService.ServiceDescriptionExt.GetWsdlImporter(wsdlUrl);

					foreach (System.ServiceModel.Description.ContractDescription contractDescription in importer.ImportAllContracts())
					{
						// Strips an interface-style leading "I". For example "IOrderService"
						// becomes "OrderService", while "Item" stays "Item" because 't' is lower
						// case.
						var serviceName = contractDescription.Name.Length >= 2 && contractDescription.Name[0] == 'I' && System.Char.IsUpper(contractDescription.Name[1]) ? contractDescription.Name.Substring(1) : contractDescription.Name;
						if (!serviceToOperationListDictionary.ContainsKey(serviceName))
						{
							string serviceDescriptionName = "";
							foreach (System.Web.Services.Description.ServiceDescription serviceDescription in importer.WsdlDocuments)
							{
								if (serviceDescription.PortTypes != null)
								{
									foreach (var portType in serviceDescription.PortTypes)
									{
										if (((System.Web.Services.Description.PortType) portType).Name == contractDescription.Name)
										{
											serviceDescriptionName = serviceDescription.Name;
											break;
										}
									}
									if (!string.IsNullOrEmpty(serviceDescriptionName))
										break;
								}
							}

							System.Collections.Generic.List<System.Array> operationList;
							// An alias is added only when the port type's WSDL document name
							// already has a service entry. Both rows then share one operation
							// list.
							if (!string.IsNullOrEmpty(serviceDescriptionName) && serviceToOperationListDictionary.TryGetValue(serviceDescriptionName, out operationList))
							{
								webServiceTable.Add(new object[] { serviceName, operationList });
								serviceToOperationListDictionary.Add(serviceName, operationList);
							}
						}
					}
				}

			}
			catch (System.Exception e)
			{
				// When there is an inner exception, its message is HTML-encoded and rethrown in a
				// new exception, so it can be shown in the page. Otherwise the caught exception is
				// rethrown.
				if (e.InnerException != null)
				{
					throw new System.Exception(System.Net.WebUtility.HtmlEncode(e.InnerException.Message));
				}
				else
				{
					throw e;
				}
			}

			return webServiceTable;
		}

		private static List<MetaDataDefinition.Revisions.R1.WSParameterValue> GetParameters(System.Web.Services.Description.Types types, System.Web.Services.Description.MessagePartCollection parts)
		{
			var parameters = new List<MetaDataDefinition.Revisions.R1.WSParameterValue>();

			foreach (System.Web.Services.Description.MessagePart part in parts)
			{
				// Built-in simple types become one parameter named after the part. Any other type
				// is expanded from the schemas by element name or type name.
				if (IsBuiltInType(part.Type.Name))
				{
					parameters.Add(new MetaDataDefinition.Revisions.R1.WSParameterValue { Parameter = part.Name, ParameterType = part.Type.Name });
				}
				else
				{
					parameters.AddRange(GetParameters(types.Schemas, part.Element.Name, part.Type.Name));
				}
			}

			return parameters;
		}

		/// <summary>
		/// Compiling fills in resolved types such as ElementSchemaType. A schema that fails to
		/// compile is traced and used uncompiled.
		/// </summary>
		private static bool TryCompileSchema(System.Xml.Schema.XmlSchema xmlSchema)
		{
			bool compiled = false;
			try
			{
				var schemaSet = new System.Xml.Schema.XmlSchemaSet();
				schemaSet.Add(xmlSchema);
				schemaSet.Compile();
				compiled = true;
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("Error compiling schema. " + ex);
			}

			return compiled;
		}

		private static List<MetaDataDefinition.Revisions.R1.WSParameterValue> GetParameters(IEnumerable<System.Xml.Schema.XmlSchema> schemas, string name, string typeName)
		{
			var parameters = new List<MetaDataDefinition.Revisions.R1.WSParameterValue>();

			foreach (System.Xml.Schema.XmlSchema schema in schemas)
			{
				// Each schema is compiled before its items are read, so the element branch can use
				// the resolved type when compilation succeeded.
				TryCompileSchema(schema);

				foreach (System.Xml.Schema.XmlSchemaObject item in schema.Items)
				{
					if (item is System.Xml.Schema.XmlSchemaType schemaType)
					{
						System.Diagnostics.Trace.WriteLine(schemaType.Name);
					}
					else
					{
						System.Diagnostics.Trace.WriteLine("not type " + item?.ToString());
					}

					// An element name takes priority: the type-name search runs only when the name
					// is empty.
					if (name.Length > 0)
					{
						if (item is System.Xml.Schema.XmlSchemaElement element && element.Name == name)
						{
							// A compiled schema gives the resolved element type. Otherwise only an
							// inline type is available. Only a complex type whose particle is a
							// sequence yields parameters.
							var elementType = (schema.IsCompiled ? element.ElementSchemaType : element.SchemaType) as System.Xml.Schema.XmlSchemaComplexType;
							if (elementType?.Particle is System.Xml.Schema.XmlSchemaSequence sequence)
							{
								foreach (System.Xml.Schema.XmlSchemaObject child in sequence.Items)
								{
									var childElement = (System.Xml.Schema.XmlSchemaElement)child;
									parameters.Add(new MetaDataDefinition.Revisions.R1.WSParameterValue
									{
										Parameter = childElement.Name,
										ParameterType = childElement.SchemaTypeName.Name
									});
								}
							}
						}
					}
					else if (typeName.Length > 0)
					{
						if (item is System.Xml.Schema.XmlSchemaComplexType complexType && complexType.Name == typeName)
						{
							// A type with a sequence, choice or all particle lists its child
							// elements, then continues with the next schema item.
							if (complexType.Particle is System.Xml.Schema.XmlSchemaGroupBase group)
							{
								foreach (System.Xml.Schema.XmlSchemaObject child in group.Items)
								{
									var childElement = (System.Xml.Schema.XmlSchemaElement)child;
									parameters.Add(new MetaDataDefinition.Revisions.R1.WSParameterValue
									{
										Parameter = childElement.Name,
										ParameterType = childElement.SchemaTypeName.Name
									});
								}
								continue;
							}

							// A type defined by complex-content restriction lists its children
							// with the type written as "Base#Child". For example, base
							// "ArrayOfItem" with child type "Item" gives "ArrayOfItem#Item".
							if (complexType.ContentModel?.Content is System.Xml.Schema.XmlSchemaComplexContentRestriction restriction &&
								restriction.Particle is System.Xml.Schema.XmlSchemaGroupBase restrictionGroup)
							{
								foreach (System.Xml.Schema.XmlSchemaObject child in restrictionGroup.Items)
								{
									var childElement = (System.Xml.Schema.XmlSchemaElement)child;
									parameters.Add(new MetaDataDefinition.Revisions.R1.WSParameterValue
									{
										Parameter = childElement.Name,
										ParameterType = restriction.BaseTypeName.Name + "#" + childElement.SchemaTypeName.Name
									});
								}
							}
						}
					}
				}
			}

			return parameters;
		}

		private static bool IsBuiltInType(string typeName)
		{
			// The match is case-sensitive against these exact lower-case names.
			return new List<string> { "int", "long", "short", "string", "datetime", "boolean", "float", "double" }.Contains(typeName);
		}
		#endregion

		#region ==== Global-action-web-services.js client functions ====

		/// <summary>
		/// Gets the global quick actions (type) that are applicable for the specific objects
		/// </summary>
		/// <param name="tableRef">The tableRef.</param>
		/// <param name="ownerId">The owner id (user or role).</param>
		/// <param name="context">The context.</param>
		/// <param name="showHidden">if set to <c>true</c> [show hidden].</param>
		/// <returns></returns>
		public static List<object[]> GetQuickActionApplicableForObject(string tableRef, string ownerId, ISessionContext context, bool showHidden = false)
		{
            return null;
		}

		#endregion

		#region ==== Quick Actions aspx.cs functions ====

		public static string UpdateQuickAction(MetaDataDefinition.Revisions.R1.QuickActionMetaData action, string otherTableRef, ISessionContext context, DataLayer.Revisions.R1.IMetaDataRegistry registry, DataLayer.Revisions.R1.IMetaDataRepository repository)
		{
			// Update order: validate the object, load the stored copy for the permission check,
			// assign missing child ids, load run-for-child settings, check expressions and type
			// rules, store, then run the type's after-save step. A failure before the Update call
			// leaves the stored action unchanged.
			action.Validate();

			var existingAction = registry.Get<MetaDataDefinition.Revisions.R1.QuickActionMetaData>(action.Id, context);
			WebUI.Services.MetaDataPermissionsController.ValidateMetaPermissions(action, existingAction, action.TableRef, SaaS.WebUI.Services.Op.Update, context, null, registry);
			
			EnsureActionId(action);
			LoadChildActionsContext(action, context);
			ValidateExpressions(action, ActionController.GetOtherTableRef(action, otherTableRef), context);
			ValidateQuickAction(action, context);
			repository.Update(action, context);
			AfterSaveQuickAction(action, context);
			return action.Id;
		}

		public static string UpdateQuickAction(MetaDataDefinition.Revisions.R1.QuickActionMetaData action, string otherTableRef, ISessionContext context)
		{
			// Uses the shared read-only registry for lookups and the writable store for the
			// update.
			return UpdateQuickAction(action, otherTableRef, context, DataLayer.Meta.Readonly, DataLayer.Meta.Writable);
		}

		public static void SaveTranslations(string id, List<DataLayer.FieldTranslation> translations, ISessionContext context)
		{
			using (var conn = new DataLayer.Connection(context))
			{
				string ownerId = id;
				// Starts from every property that already has translations. Properties named in
				// the incoming list are removed from it, and whatever is left has its translations
				// cleared at the end.
				var usedLangKeys = SaaS.WebUI.LocalizationController.ListTranslatedPropertyNames("Frs_def_quick_actions", ownerId, conn);

				if (translations != null)
				{
					foreach (var translation in translations)
					{
						if (usedLangKeys.Contains(translation.FieldName)) usedLangKeys.Remove(translation.FieldName);

						// Each non-native culture is stored against the native text. A property
						// with no native value writes nothing, yet still keeps its stored
						// translations because it was removed from the cleanup set.
						var native = translation.Translations.Find(s => s.Culture == context.NativeLanguageId());
						if (native != null && native.Value != null)
						{
							var nativeValue = native.Value.ToString();
							foreach (var tran in translation.Translations)
							{
								if (tran.Culture != context.NativeLanguageId())
								{
									string translated = null;
									if (tran.Value != null) translated = tran.Value.ToString();
									SaaS.WebUI.LocalizationController.InsertOrUpdate(tran.Culture, "Frs_def_quick_actions", ownerId, translation.FieldName, nativeValue, translated, conn);
								}
							}
						}
					}
				}
				
				if (usedLangKeys.Count > 0)
				{
					foreach (var key in usedLangKeys)
					{
						SaaS.WebUI.LocalizationController.ClearTranslations("Frs_def_quick_actions", ownerId, key, conn);
					}
				}
			}
		}

		public static string CreateQuickAction(MetaDataDefinition.Revisions.R1.QuickActionMetaData action, string otherTableRef, ISessionContext context, DataLayer.Revisions.R1.IMetaDataRegistry registry, DataLayer.Revisions.R1.IMetaDataRepository repository)
		{
			// A new GUID always replaces any id sent by the client, so the create path cannot
			// overwrite an existing action.
			action.Id = System.Guid.NewGuid().ToString();
			action.Validate();

			if (action.Permissions == null)
			{
				// Actions sent without permissions default to R.
				action.Permissions = MetaDataDefinition.Revisions.R1.Permissions.R;
			}

			WebUI.Services.MetaDataPermissionsController.ValidateMetaPermissions(action, null, action.TableRef, SaaS.WebUI.Services.Op.Create, context, null, registry);

			EnsureActionId(action);
			LoadChildActionsContext(action, context);
			ValidateExpressions(action, ActionController.GetOtherTableRef(action, otherTableRef), context);
			ValidateQuickAction(action, context);
			// The after-save step runs before the insert, and the created stamp is set just before
			// storing.
			AfterSaveQuickAction(action, context);
			// SqlDateTime rounds the time to SQL datetime precision, so the stored and in-memory
			// values match. The kind is then marked UTC.
			action.CreatedDateTime = System.DateTime.SpecifyKind(new System.Data.SqlTypes.SqlDateTime(System.DateTime.UtcNow).Value, System.DateTimeKind.Utc);
			action.CreatedBy = context.LoginID();
			repository.Insert(action, context);
			return action.Id;
		}

		public static string CreateQuickAction(MetaDataDefinition.Revisions.R1.QuickActionMetaData action, string otherTableRef,
			ISessionContext context)
		{
			return CreateQuickAction(action, otherTableRef, context, DataLayer.Meta.Readonly, DataLayer.Meta.Writable);
		}

		/// <summary>
		/// Deletes the action.
		/// </summary>
		/// <param name="actionId">The action id.</param>
		/// <param name="context">The context.</param>
		public static void DeleteAction(string actionId, ISessionContext context)
		{
			var action = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.QuickActionMetaData>(actionId, context);
			// The permission check comes first. The webhook check then throws when an active
			// webhook still points at this action, and the delete is not reached.
			WebUI.Services.MetaDataPermissionsController.ValidateMetaPermissions(action, null, action.TableRef, SaaS.WebUI.Services.Op.Delete, context);
			
			CheckWebhookReferences(action, context);

			// Export actions also remove their scheduled export integration before the definition
			// is deleted.
			if (action is MetaDataDefinition.Revisions.R1.ExportDataActionMetaData)
			{
				var expAction = (action as MetaDataDefinition.Revisions.R1.ExportDataActionMetaData);
				ActionShared.Helpers.Integration.IntegrationHelper.deleteExportIntegration(action.Id, expAction.ScheduleId, context);
			}

			DataLayer.Meta.Writable.Delete<MetaDataDefinition.Revisions.R1.QuickActionMetaData>(actionId, context);
		}
		
		
		public static bool ToggleAction(string actionId, ISessionContext context)
		{
			var action = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.QuickActionMetaData>(actionId, context);
			// Flips the disabled flag in the writable store and returns the new state: true means
			// the action is now disabled.
			action.IsDisabled = !action.IsDisabled;
			DataLayer.Meta.Writable.Update(action, context);
			return action.IsDisabled;
		}

		public static void EnsureActionId(MetaDataDefinition.Revisions.R1.QuickActionMetaData meta)
		{
			// An empty or all-zero id is replaced with a new GUID. Children of template, composite
			// and decision actions are handled recursively, so every nested action gets an id.
			if (string.IsNullOrEmpty(meta.Id) ||
				meta.Id == System.Guid.Empty.ToString())
			{
				meta.Id = System.Guid.NewGuid().ToString();
			}

			if (meta is MetaDataDefinition.Revisions.R1.TemplateItemActionMetaData)
			{
				(meta as MetaDataDefinition.Revisions.R1.TemplateItemActionMetaData).actions?.ForEach(EnsureActionId);
			}
			else if (meta is MetaDataDefinition.Revisions.R1.CompositeActionMetaData)
			{
				(meta as MetaDataDefinition.Revisions.R1.CompositeActionMetaData).actions?.ForEach(EnsureActionId);
			}
			else if (meta is MetaDataDefinition.Revisions.R1.DecisionActionMetaData)
			{
				var decisionAction = meta as MetaDataDefinition.Revisions.R1.DecisionActionMetaData;
				// Decision branches with a null action list are treated as empty, and the actions
				// of every branch are processed.
				decisionAction.BranchCases?.SelectMany(x => x.Actions.OrEmptyIfNull()).ToList().
					ForEach(EnsureActionId);
			}
		}

		/// <summary>
		/// Validates the insert child states and actions
		/// to the action validation, creation, and update
		/// Inserts a fieldValue in the Insert Action Quick
		/// </summary>
		/// <param name="actionKeys"></param>
		/// <param name="actionValues"></param>
		/// <param name="context"></param>
		public static void ValidateInsertChildQuickAction(List<string> actionKeys, List<string> actionValues, ISessionContext context)
		{
			// actionKeys and actionValues are parallel lists. A repeated key makes Dictionary.Add
			// throw, and a values list shorter than the keys list makes the indexer throw.
			var valuesMap = new Dictionary<string, string>();
			var cnt = 0;

			foreach (var key in actionKeys)
			{
				valuesMap.Add(key, actionValues[cnt]);
				cnt++;
			}

			// The key "id" must hold the id of the insert-child action to change.
			var quickAction = GetActionDefinition(valuesMap["id"], context);
			var systemActionDef = ComponentConfigDefinition.SystemActionDef.GetRuntimeInstance(quickAction);

			var dirty = false;
			if (systemActionDef != null)
			{
				var metaData = systemActionDef.GetMetaData<MetaDataDefinition.Revisions.R1.InsertChildObjectActionMetaData>();
				for (var i = 0; i < metaData.FieldValues.Count; i++)
				{
					var fieldValue = metaData.FieldValues[i];

					if (valuesMap.ContainsKey(fieldValue.FieldName))
					{
						var vmValue = valuesMap[fieldValue.FieldName];

						// A field whose sent value differs from its ExpressionText gets a new
						// literal expression with Overwrite set. Fields that are not sent, or have
						// the same text, keep their existing value.
						if (!vmValue.Equals(fieldValue.ExpressionText))
						{
							var newFieldValue = new MetaDataDefinition.Revisions.R1.FieldValue();
							//ignore nulls
							newFieldValue.FieldType = (string.IsNullOrEmpty(fieldValue.FieldType)) ? "string" : fieldValue.FieldType;
							newFieldValue.FieldName = fieldValue.FieldName;
							newFieldValue.Expression = new MetaDataDefinition.Revisions.R1.ExpressionMetaData();
							newFieldValue.Overwrite = true;
							var literalNodeMetaData = new MetaDataDefinition.Revisions.R1.ExpressionMetaData.LiteralNode();
							newFieldValue.Expression.Tree = literalNodeMetaData;
							newFieldValue.Expression.FieldRefs = new List<string>();
							literalNodeMetaData.Kind = MetaDataDefinition.Revisions.R1.ExpressionMetaData.NodeKind.Literal;
							literalNodeMetaData.Value = vmValue;
							// The expression text is the value in double quotes with inner quotes
							// escaped. For example, say "hi" becomes "say \"hi\"".
							newFieldValue.ExpressionText = "\"" + literalNodeMetaData.Value.ToString().Replace("\"", "\\\"") + "\"";
							metaData.FieldValues[i] = newFieldValue;
							dirty = true;
						}
					}
				}
				// The action is saved only when at least one field value changed.
				if (dirty)
					DataLayer.Meta.Writable.Update(quickAction, context);
			}

		}
		#endregion

		#region Script Quick Action fix

		public static string ScriptActionMetaDataInsertUpdate(ref MetaDataDefinition.Revisions.R1.ScriptActionMetaData qa,
			bool isInsert, ISessionContext sessionContext)
		{
			// The helper returns "Ok" plus an optional connection id on success, or an error
			// message.
			var res = QuickActionsController.ScriptActionMetaDataAdjustment(sessionContext, isInsert ? "insert" : "update", qa);

			if (!string.IsNullOrEmpty(res) && res.StartsWith("Ok"))
			{
				// The text after "Ok" becomes the action's ExecScript, so the action then refers
				// to the integration id instead of holding the script. An empty tail leaves
				// ExecScript unchanged.
				var extend = res.Substring(2);
				if (!string.IsNullOrEmpty(extend))					
					qa.ExecScript = extend;
				return "";
			}

			return res;
		}

		public static string ScriptActionMetaDataDelete(string qaId, ISessionContext sessionContext)
		{
			var res = QuickActionsController.ScriptActionMetaDataAdjustment(sessionContext, "delete", null, qaId);

			// Returns an empty string on success and the error message otherwise.
			if (string.Equals(res, "Ok"))
				return "";
			return res;
		}

		private static string ScriptActionMetaDataAdjustment(ISessionContext sessionContext, string ops,
			MetaDataDefinition.Revisions.R1.ScriptActionMetaData qa, string qaId = "")
		{
			try
			{
				using (var conn = new DataLayer.Connection(sessionContext))
				{
					switch (ops)
					{
						case "insert":
						case "update":
							// An ExecScript that already holds a record id means the action is
							// already linked, so nothing is created.
							if (IsValidRecId(qa.ExecScript)) // New/updated one
							{
								return "Ok";
							}

							// Name is the action name without spaces plus "_" plus the table ref:
							// a trailing-# ref loses all '#' characters, and any other ref has '#'
							// replaced by '.'. For example "Close Call" on "Incident#" gives
							// "CloseCall_Incident", and on "Task#Assignment" gives
							// "CloseCall_Task.Assignment".
							var integrationName = qa.Name.Replace(" ", "") + "_" + (qa.TableRef.EndsWith("#")
								                                                       ? qa.TableRef.Replace("#", "")
								                                                       : qa.TableRef.Replace("#", "."));
							// Over 100 characters, the action-name part is cut to its first 64
							// characters.
							if ( integrationName.Length > 100)
							{
								// We need to cut the name to not exceed lengths.
								integrationName = qa.Name.Replace(" ", "").Substring(0, 64) + "_" + (qa.TableRef.EndsWith("#")
									? qa.TableRef.Replace("#", "")
									: qa.TableRef.Replace("#", "."));
							}

							if (ops == "insert")
							{
								// This is a quick and dirty way of returning a connection name
								var connectionId = QuickActionsController.GetConnectionId(conn, qa.Id, integrationName);
								// Without an existing link, the chain is created in order: common
								// connection, web-adapter connection holding the script,
								// integration joining it to the target connection, mapping, and
								// the setting that ties the quick action id to the connection.
								if (string.IsNullOrEmpty(connectionId))
								{
									// Create
									var linkId = CreateCommonConnection(conn, integrationName);
									var script = FixScriptValue(qa.ExecScript);
								
									//create webadapter
									var connLinkId = CreateIntegrationConnection(conn, integrationName, script, linkId);
									var targetId = GetTargetConnection(conn);

									var intLinkId = CreateIntegration(conn, integrationName, connLinkId, targetId);
									CreateIntegrationMapping(conn, intLinkId);
									connectionId = intLinkId;

									CreateCommonConnectionSetting(conn, connLinkId, qa.Id, integrationName);
								}

                                // A looked-up id in "a,b" form is reduced to its second part. A
                                // newly created id is returned as it is.
                                if(connectionId.Contains(","))
                                    connectionId = connectionId.Split(',')[1];

								return "Ok" + connectionId;
							}
							else if (ops == "update")
							{
								// This is a quick and dirty way of returning a connection name
								var connectionId = QuickActionsController.GetConnectionId(conn, qa.Id, integrationName);

								if (!string.IsNullOrEmpty(connectionId) )
								{
									// write the datbase
									var script = FixScriptValue(qa.ExecScript);
                                    // On update, the first part of the looked-up id names the
                                    // connection whose script is rewritten, and the second part is
                                    // returned to the caller.
                                    var subs = connectionId.Split(',');
                                    connectionId = subs[0];
									UpdateScript(conn, connectionId, script);

									return "Ok" + subs[1];
								}
								throw new System.Exception("Unable to find its connection");
							}

							break;
						case "delete":
							CleanupTemporaryIntegrationRecords(conn, qaId);
							break;
					}

					return "Ok";
				}
			}
			catch (System.Exception ex)
			{
				// Every failure becomes a returned message, with the inner exception's message
				// appended when present, so callers never see an exception from this method.
				var res = ex.Message;

				if (ex.InnerException != null)
				{
					res += " - " + ex.InnerException.Message;
				}

				if (string.IsNullOrEmpty(res)) res = "Encountered unknown error";

				return res;
			}
		}

		private static bool IsValidRecId(string value)
		{
			if (value == null)
			{
				return false;
			}

			// Accepts exactly 32 hex digits with optional surrounding braces. A dashed GUID such
			// as the output of Guid.ToString() does not match.
			return System.Text.RegularExpressions.Regex.IsMatch(
				value,
				@"^(\{){0,1}[0-9a-fA-F]{8}[0-9a-fA-F]{4}[0-9a-fA-F]{4}[0-9a-fA-F]{4}[0-9a-fA-F]{12}(\}){0,1}$",
				System.Text.RegularExpressions.RegexOptions.CultureInvariant);
		}

		private static string FixScriptValue(string script)
		{
			// Turns escape sequences from the client JSON back into real characters: ";\n" and
			// "\r\n" into newlines, "\t" into tabs, "\"" into quotes and "\\" into one backslash.
			script = script.Replace(";\\n", ";\n");
			script = script.Replace("\\r\\n", "\n").Replace("\\t", "\t");
			script = script.Replace("\\\"", "\"").Replace("\\\\", "\\");
			string resVal = "";
			bool inString = false;

			// A literal "\n" outside a quoted string becomes a newline, while inside quotes it is
			// kept as written. Single and double quotes both toggle the in-string state.
			for (int i = 0; i < script.Length; i++)
			{
				if (!inString && 
				    script[i] == '\\' && 
				    script.Substring(i, 2) == "\\n")
				{
					resVal += "\n";
					i += 1;
					continue;
				}

				if (script[i] == '\"' || script[i] == '\'')
				{
					bool wasNotString = false;
					if (script[i] == '\'')
					{
					  // An apostrophe followed by 's' at the very end, or followed by 's' and then
					  // one of the listed separators, is read as a possessive. For example, in
					  // "it's done" the apostrophe does not open a string.
					  if (i == script.Length - 2 && script[i+1] == 's')
						{
						   wasNotString = true;
						}
					  else if (i < script.Length - 2 && script[i+1] == 's' && " \\;.()-_{}&!/?:".Contains(script.Substring(i+2,1)))
						{
						   wasNotString = true;
						}
					}
					if(!wasNotString)
						inString = !inString;
				}
				resVal += script[i];
			}

			return resVal;
		}

		/// <summary>
		/// generate a common connection for holding
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="intName"></param>
		/// <returns></returns>
		private static string CreateCommonConnection(IConnection connection, string intName)
		{
			// Each insert helper stamps created and modified fields as "InternalServices" with
			// local time, and returns the new record id so the next record can link to it.
			var recId = DataLayer.ODB.NewGuid(connection.ApplicationID);
			var connStr = new Insert("Frs_def_Common_Connection");
			connStr.Connection = connection;
			connStr.SetValue("RecId", recId);
			connStr.SetValue("CreatedBy", "InternalServices");
			connStr.SetValue("CreatedDatetime", DateTime.Now);
			connStr.SetValue("LastModBy", "InternalServices");
			connStr.SetValue("LastModDatetime", DateTime.Now);
			connStr.SetValue("Name", intName);
			connStr.SetValue("Description", "migrated from Script Quick Action");
			connStr.SetValue("Active", 1);
			// Type is written as an empty string, as the inline note says.
			connStr.SetValue("Type", ""); // Force an update on v9 forms
			connStr.Execute();
			return recId;
		}

		/// <summary>
		/// Creates the Integration Connection record
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="intName"></param>
		/// <param name="script"></param>
		/// <param name="linkId"></param>
		/// <returns></returns>
		private static string CreateIntegrationConnection(IConnection connection, string intName, string script,
			string linkId)
		{
			var recId = DataLayer.ODB.NewGuid(connection.ApplicationID);
			var connStr = new Insert("Frs_def_integration_connection");
			connStr.Connection = connection;
			connStr.SetValue("RecId", recId);
			connStr.SetValue("CreatedBy", "InternalServices");
			connStr.SetValue("CreatedDatetime", DateTime.Now);
			connStr.SetValue("LastModBy", "InternalServices");
			connStr.SetValue("LastModDatetime", DateTime.Now);
			connStr.SetValue("Name", intName);
			// The web-adapter connection stores the processed script in its XSLT column and links
			// back to the common connection.
			connStr.SetValue("Type", "FrontRange.Integration.Adapter.Connection.WebAdapterConnectionDef");
			connStr.SetValue("Version", 1);
			connStr.SetValue("XSLT", script);
			connStr.SetValue("CommonLink_RecID", linkId);
			connStr.SetValue("CommonLink_Category", "Frs_def_Common_Connection");
			connStr.Execute();
			return recId;
		}

		/// <summary>
		/// Creates the Integration record
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="intName"></param>
		/// <param name="linkId"></param>
		/// <param name="targetId"></param>
		/// <returns></returns>
		private static string CreateIntegration(IConnection connection, string intName, string linkId,
			string targetId)
		{
			var recId = DataLayer.ODB.NewGuid(connection.ApplicationID);
			var connStr = new Insert("Frs_def_integration");
			connStr.Connection = connection;
			connStr.SetValue("RecId", recId);
			connStr.SetValue("CreatedBy", "InternalServices");
			connStr.SetValue("CreatedDatetime", DateTime.Now);
			connStr.SetValue("LastModBy", "InternalServices");
			connStr.SetValue("LastModDatetime", DateTime.Now);
			connStr.SetValue("Name", intName);
			connStr.SetValue("ConnectionLink_RecID", linkId);
			connStr.SetValue("ConnectionLink_Category", "Frs_def_integration_connection");
			connStr.SetValue("Active", 1);
			connStr.SetValue("Published", 1);
			// The integration links the script connection as its source and the looked-up target
			// connection.
			connStr.SetValue("TargetConnectionLink_RecID", targetId);
			connStr.SetValue("TargetConnectionLink_Category", "Frs_def_integration_connection");
			connStr.SetValue("Version", 1);
			connStr.Execute();
			return recId;
		}

		/// <summary>
		/// Create the Integration Mapping entity text value is it is.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="linkId"></param>
		private static void CreateIntegrationMapping(IConnection connection, string linkId)
		{
			var recId = DataLayer.ODB.NewGuid(connection.ApplicationID);
			var connStr = new Insert("Frs_def_integration_mapping");
			connStr.Connection = connection;
			connStr.SetValue("RecId", recId);
			connStr.SetValue("CreatedBy", "InternalServices");
			connStr.SetValue("CreatedDatetime", DateTime.Now);
			connStr.SetValue("LastModBy", "InternalServices");
			connStr.SetValue("LastModDatetime", DateTime.Now);
			connStr.SetValue("IntegrationLink_RecID", linkId);
			connStr.SetValue("IntegrationLink_Category", "Frs_def_integration");
			connStr.Execute();
		}


		/// <summary>
		/// Creates the relationship between the Common Connection and the Quick Action in the setting object
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="connectionId"></param>
		/// <param name="qaId"></param>
		/// <param name="intName"></param>
		private static void CreateCommonConnectionSetting(IConnection connection, string connectionId, string qaId,
			string intName)
		{
			// Stores the quick action id in Name and the integration name in Address, under the
			// "temporaryQa2Int" category, inactive and internal. The parent link passed by the
			// script helper is the web-adapter connection id.
			var connStr = new Insert("Frs_def_Common_Connection_Setting");
			connStr.Connection = connection;
			connStr.SetValue("RecId", DataLayer.ODB.NewGuid(connection.ApplicationID));
			connStr.SetValue("CreatedBy", "InternalServices");
			connStr.SetValue("CreatedDatetime", DateTime.Now);
			connStr.SetValue("LastModBy", "InternalServices");
			connStr.SetValue("LastModDatetime", DateTime.Now);
			connStr.SetValue("Name", qaId);
			connStr.SetValue("Address", intName);
			connStr.SetValue("ParentLink_RecID", connectionId);
			connStr.SetValue("ParentLink_Category", "temporaryQa2Int");
			connStr.SetValue("IsInternal", 1);
			connStr.SetValue("Active", 0);
			connStr.SetValue("Description", "migrated from Script Quick Action");
			connStr.Execute();
		}

		#endregion

		#region ==== Private methods ====

		private static void LoadChildActionsContext(MetaDataDefinition.Revisions.R1.QuickActionMetaData meta, ISessionContext context)
		{
			// A run-for-child action copies the confirmation flag and message from its child, so
			// the confirmation shown matches the child. A missing child throws a user-facing
			// error.
			if (meta is MetaDataDefinition.Revisions.R1.RunForChildActionMetaData rfc)
			{
				var childAction = QuickActionsHelper.GetActionDefinitionNoCache(rfc.ChildActionId, context);
				if (childAction == null)
					throw new SaaS.WebUI.Exceptions.UserInterfaceException(S._E("Child action not found: {0}", rfc.ChildActionId));
				rfc.ExecConfirm = childAction.ExecConfirm;
				rfc.ExecConfirmMsg = childAction.ExecConfirmMsg;
			}

			// This runs after the run-for-child check and is not an else, so every nested action
			// in templates, composites and decision branches is processed recursively.
			if (meta is MetaDataDefinition.Revisions.R1.TemplateItemActionMetaData)
			{
				(meta as MetaDataDefinition.Revisions.R1.TemplateItemActionMetaData).actions?.ForEach(action => LoadChildActionsContext(action, context));
			}
			else if (meta is MetaDataDefinition.Revisions.R1.CompositeActionMetaData)
			{
				(meta as MetaDataDefinition.Revisions.R1.CompositeActionMetaData).actions?.ForEach(action => LoadChildActionsContext(action, context));
			}
			else if (meta is MetaDataDefinition.Revisions.R1.DecisionActionMetaData)
			{
				var decisionAction = meta as MetaDataDefinition.Revisions.R1.DecisionActionMetaData;
				decisionAction.BranchCases?.SelectMany(x => x.Actions.OrEmptyIfNull()).ToList().ForEach(action => LoadChildActionsContext(action, context));
			}
		}

		private static bool IsSocialQuickAction(System.Guid? actionId, ISessionContext context)
		{
			// A null id gives an empty string for the lookup.
			var qaId = actionId.ToString();

			var qa = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(qaId, context);

			// Social means an insert-child action whose child table is exactly "SocialFeeds#". Any
			// other type or table returns false.
			if (qa.ActionType != MetaDataDefinition.Revisions.R1.QuickActionType.InsertChildObject.ToString())
			{
				return false;
			}

			var insertObjectAction = qa as MetaDataDefinition.Revisions.R1.ReadOnly.IInsertChildObjectActionMetaData;
			if (insertObjectAction == null || insertObjectAction.ChildTableRef != "SocialFeeds#")
			{
				return false;
			}

			return true;
		}
		
		/// <summary>
		/// Action type names allowed as business-rule actions.
		/// </summary>
		private static readonly string[] SupportedBusinessRuleActions = new[]
		{
			MetaDataDefinition.Revisions.R1.QuickActionType.Baseline.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.Composite.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.InsertChildObject.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.InventoryManager.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.IPCMWebService.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.LicenseManager.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.RecognitionRule.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.RemoteScriptExecution.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.RFCForVariance.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.RunForChild.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.Script.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.SearchAndLink.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.SearchAndUnlink.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.SendEmail.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.SendMobileNotification.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.MobilePushNotification.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.UnlinkSoftwareInventory.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.UnlinkSoftwareProduct.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.UpdateObject.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.Variance.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.WebService.ToString(),
            MetaDataDefinition.Revisions.R1.QuickActionType.RestWebService.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.RemoteControl.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.InsertObject.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.NeuronWorkflow.ToString()
		};

		/// <summary>
		/// Three types that are gad-only. IsOkToAddCoreOnlyAction uses this list through
		/// IsGadAction.
		/// </summary>
		private static readonly List<string> GadOnlyActionTypes = new List<string>
		{
			MetaDataDefinition.Revisions.R1.QuickActionType.RemoteScriptExecution.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.LicenseManager.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.InventoryManager.ToString()
		};

		/// <summary>
		/// The three gad-only types plus RemoteControl and RecognitionRule.
		/// </summary>
		private static readonly List<string> ComplexActionTypes = new List<string>
		{
			MetaDataDefinition.Revisions.R1.QuickActionType.RemoteScriptExecution.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.LicenseManager.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.InventoryManager.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.RemoteControl.ToString(),
			MetaDataDefinition.Revisions.R1.QuickActionType.RecognitionRule.ToString()
		};

		private static bool IsActionTypeGadOnly(MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData actionMeta)
		{
			return GadOnlyActionTypes.Contains(actionMeta.ActionType);
		}
		private static bool CanUserUpdate(MetaDataDefinition.Revisions.R1.QuickActionMetaData actionMeta, ISessionContext context)
		{
			var actionRight = HEAT.Permissions.Controllers.SystemPermissionController.GetObjectSecurityRight(DataLayer.Security.Authorization.SystemModule.Action, context, actionMeta.OwnerId);
			return actionRight.Edit || actionRight.GlobalEdit;
		}
		private static bool CanUserDelete(MetaDataDefinition.Revisions.R1.QuickActionMetaData actionMeta, ISessionContext context)
		{
			return HEAT.Permissions.Controllers.SystemPermissionController.CanDeleteObject(DataLayer.Security.Authorization.SystemModule.Action, context, actionMeta.OwnerId);
		}
		private static bool IsActionTypeComplex(MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData actionMeta)
		{
			return ComplexActionTypes.Contains(actionMeta.ActionType);
		}

		/// <summary>
		/// Maps a definition to a list row. CanUpdate and CanDelete each run a permission query
		/// against the action's owner, so building a long list costs two checks per row.
		/// </summary>
		private static ActionListItem CreateActionListItem(MetaDataDefinition.Revisions.R1.QuickActionMetaData meta, ISessionContext context)
		{
			return new ActionListItem
			{
				ActionId = new System.Guid(meta.Id),
				NodeStyle = "item",
				Name = meta.Name,
				Description = meta.Description,
				OwnerId = meta.OwnerId,
				ActionType = meta.ActionType,
				DisabledExpression = meta.DisabledExpression,
				HiddenExpression = meta.HiddenExpression,
				IsDisabled = meta.IsDisabled,
				IsGadOnlyAction = IsGadAction(meta),
				CanUpdate = CanUserUpdate(meta, context),
				CanDelete = CanUserDelete(meta, context)
			};
		}
		/// <summary>
		/// A composite counts as gad-only when any child is, so one such child marks the whole
		/// composite.
		/// </summary>
		private static bool IsGadAction(MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData meta)
		{
			// Added support for complex action execution type for backward compatibility
			if (meta is MetaDataDefinition.Revisions.R1.CompositeActionMetaData composite)
			{
				return composite.actions.Any(IsActionTypeGadOnly);
			}

			return IsActionTypeGadOnly(meta);
		}
		
		private static bool IsComplexAction(MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData meta)
		{
			if (meta is MetaDataDefinition.Revisions.R1.CompositeActionMetaData composite)
			{
				return composite.actions.Any(IsActionTypeComplex);
			}

			return IsActionTypeComplex(meta);
		}

		/// <summary>
		/// When the global constant EnableActionService is "true", compared case-insensitively,
		/// every action may be added. Otherwise gad actions are refused.
		/// </summary>
		private static bool IsOkToAddCoreOnlyAction(ISessionContext context, MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData meta)
		{
			var globalConst = DataLayer.GlobalConstants.getGlobalConstantByName("EnableActionService", context, false);
			if (globalConst != null && globalConst.Value.ToLower() == "true")
				return true;
			return (!IsGadAction(meta));
		}

		private static IEnumerable<object[]> CollectTableChildObjects(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table, bool directOnly, ISessionContext context)
		{
			var result = new List<object[]>();

			foreach (var key in table.Relationships.Keys)
			{
				var rel = table.Relationships[key];

				// Only Tag relationships and ForeignKey relationships with a defined key are
				// listed. directOnly further keeps only forward relationships.
				if (rel.Implementation == MetaDataDefinition.Revisions.R1.RelationshipImplementation.Tag ||
					(rel.Implementation == MetaDataDefinition.Revisions.R1.RelationshipImplementation.ForeignKey &&
				 rel.ForeignKey != null))
				{

					if (!directOnly || rel.Direction == MetaDataDefinition.Revisions.R1.RelationshipDirection.Forward)
					{
						string k = key;
						var dti = k.LastIndexOf('.');
						// Cuts the key at its last '.' when a '#' comes before it or there is no
						// '#'. For example "Journal#.Notes" becomes "Journal#", which names the
						// target table.
						if (dti > 0 && k.IndexOf('#') < dti) k = k.Substring(0, dti);
						// Targets disabled by modularization are skipped entirely.
						if (DataLayer.Modularization.ModuleMetaDataFilter.Instance.IsDisabledObject(k, context)) continue;

						var tm = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(k,context);
						if (tm != null)
						{
							if (!tm.IsGroupMember())
							{
								// For a target that is not a group member, every table whose ref
								// starts with the target's ref, the target itself included, gets a
								// row. The key is "<tableRef>.<tag>" and its names carry a
								// ":<tableRef>" suffix.
								var lm = DataLayer.Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief>(context).Where(brief => brief.TableRef.StartsWith(tm.TableRef, System.StringComparison.Ordinal));
								result.AddRange(lm.Select(t => new object[]
								{
									t.TableRef + "." + rel.Tag,
									t.TableRef,
									rel.DesignerName + ":" + t.TableRef,
									rel.Tag,
									rel.Binding,
									rel.DisplayName + ":" + t.TableRef,
									rel.HereCardinality
								}));
							}

							// The relationship row itself is always added after any expanded rows.
							result.Add(new object[]
							{
								key,
								key.TableRefFromRelationshipKey(),
								rel.DesignerName,
								rel.Tag,
								rel.Binding,
								rel.DisplayName,
								rel.HereCardinality
							});
						}
					}
				}
			}

			return result;
		}

		private static void ValidateQuickAction(MetaDataDefinition.Revisions.R1.QuickActionMetaData meta, ISessionContext context)
		{
			var instance = SaaS.ComponentConfigDefinition.SystemActionDef.GetRuntimeInstance(meta);
			// Type-specific rules live in the runtime action definition, and it throws when the
			// action is invalid.
			instance.ValidateQuickAction(context);
		}
		
		private static void AfterSaveQuickAction(MetaDataDefinition.Revisions.R1.QuickActionMetaData meta, ISessionContext context)
		{
			var instance = SaaS.ComponentConfigDefinition.SystemActionDef.GetRuntimeInstance(meta);
			instance.AfterSaveQuickActionDefinition(context);
		}
		
		private static void ParseExpression(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData expression, string tableRef, ISessionContext context)
		{
			if (expression != null)
			{
				// The expression is printed back to text and parsed as an integer-typed expression
				// with the ProgramError evaluation context. Any error becomes a user-facing
				// exception holding the composed message.
				var status = new DataLayer.ExpressionStatus.Status(context, tableRef, null, null, null) { functionEvalContext = DataLayer.ExpressionFunction.EvalContext.ProgramError };
				DataLayer.ExpressionParser2.ParseExpression(DataLayer.Expressions.ExpressionPrinter.ExpressionToString(expression, context), DataLayer.ExpressionParser2.ToExpressionType(MetaDataDefinition.DBDataType.Integer), status);

				if (status.HasErrors())
				{
					throw new SaaS.WebUI.Exceptions.UserInterfaceException(S._E(status.ComposeMessage()));
				}
			}
		}

		private static bool ValidateExpressions(MetaDataDefinition.Revisions.R1.QuickActionMetaData meta, string otherTableRef,
			ISessionContext context)
		{
			var instance = SaaS.ComponentConfigDefinition.SystemActionDef.GetRuntimeInstance(meta);
			try
			{
				// Type-specific expressions are parsed first, then the hidden and disabled
				// expressions. Application and action exceptions are turned into user-interface
				// exceptions, and the method returns true only when nothing threw.
				instance.ParseExpressions(meta.TableRef, otherTableRef, true, context);
				ParseExpression(meta.HiddenExpression, meta.TableRef, context);
				ParseExpression(meta.DisabledExpression, meta.TableRef, context);
			}
			catch (System.ApplicationException ex)
			{
				throw new SaaS.WebUI.Exceptions.UserInterfaceException(S._E("Error occurred during parsing expression: {0}", ex.Message));
			}
			catch (SaaS.ComponentConfigDefinition.ActionException ex)
			{
				throw new SaaS.WebUI.Exceptions.UserInterfaceException(S._E(ex.Message), ex);
			}

			return true;
		}

		private static void CheckWebhookReferences(MetaDataDefinition.Revisions.R1.QuickActionMetaData meta, ISessionContext context)
		{
			using (var conn = new DataLayer.Connection(context))
			{
				// The reference name uses the action name cut to 100 characters, as in
				// "QuickAction[Close Call].Webhook".
				var name = DataLayer.Extensions.StringExtensions.TruncateIfExceedsLength(
					meta.Name, 100);
				var referenceName = "QuickAction[" + name + "].Webhook";
				var indexContext = new DataLayer.MetaData.ReverseIndex.MetaDataReverseIndexContext(context, conn);

				var references = DataLayer.MetaData.ReverseIndex.MetaDataReverseIndex.FindReferences(referenceName,
					indexContext) ?? new List<DataLayer.MetaData.ReverseIndex.MetaDataReference>();

				// Only active references block the delete. The first one found throws with its
				// webhook's name.
				var activeReference = references.Where(reference => reference.IsActive(indexContext)).ToList();
				foreach (var reference in activeReference)
				{
					var webhook =
						DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IWebhookMetaData>(
							reference.RefId, context);
					throw new SaaS.WebUI.Exceptions.UserInterfaceException(S._E(
						"Quick action {0} referenced in Webhook {1}", meta.Name, webhook.Name));
				}
			}
		}
		#endregion
	}
}
