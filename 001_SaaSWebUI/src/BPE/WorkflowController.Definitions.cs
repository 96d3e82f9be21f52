/*
 * Static helpers that read workflow types, definitions, instances and their block history, and
 * build dropdown lists of quick actions, searches, users, task catalog values, services and task
 * types. Most public methods open and dispose their own Connection from an ISessionContext. Those
 * that take an IConnection run on the caller's connection and leave it open. GetScenarios is the
 * shared reader: GetScenarioById, GetInstance and GetDefInstances first look up a definition's
 * type and then pick the definition out of GetScenarios for that type. Only SaveTrigger and
 * DeleteObject write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.BPE
{
	public partial class WorkflowController : SaaS.WebUI.Services.WorkflowController
	{
		/// <summary>
		/// Table names for workflow types, workflow definitions and the task catalog, used by the
		/// queries below.
		/// </summary>
		public const string WorkflowTypeTable = "Frs_def_workflow_type";
		public const string WorkflowDefinitionTable = "Frs_def_workflow_definition";
		public const string TaskCatalogTable = "TaskCatalog";

		/// <summary>
		/// Returns definitions of type typeId, or of every type when typeId is null or empty, in
		/// DefVersion order. Deleted rows are always skipped, and with activeOnly so are rows not
		/// marked active. Name and TypeName both carry the type's name and are null when the type
		/// id has no match.
		/// </summary>
		public static List<WorkflowDefinition> GetScenarios(string typeId, bool activeOnly, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				// Type names are loaded once up front, so each row needs only a dictionary lookup.
				var types = GetWorkflowTypeNames(conn);
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(WorkflowDefinitionTable, "t", null, null, null));
				q.AddFields("t.RecId", "t.Details", "t.DefVersion", "t.TriggerDetails", "t.ExceptionHandling", "t.LastModDateTime",
					"t.WorkflowTypeLink_RecID", "t.IsActive", "t.IsPublished", "t.IsDeleted");
				if (!string.IsNullOrEmpty(typeId))
				{
					q.AddWhere(r => r.tf["t.WorkflowTypeLink_RecID"] == typeId);
				}
				q.AddOrderBy(r => r.tf["t.DefVersion"]);

				var result = new List<WorkflowDefinition>();
				foreach (Record r in q)
				{
					// A null IsDeleted counts as not deleted, while a null IsActive counts as
					// inactive.
					if (r.tf["t.IsDeleted"].FetchBool() == true || (activeOnly && r.tf["t.IsActive"].FetchBool() != true))
					{
						continue;
					}

					var typeRecId = r.tf["t.WorkflowTypeLink_RecID"].GetString();
					string typeName;
					// TryGetValue leaves typeName null on a miss. A null link is looked up as an
					// empty string because a dictionary key cannot be null.
					types.TryGetValue(typeRecId ?? string.Empty, out typeName);
					result.Add(new WorkflowDefinition
					{
						RecId = r.tf["t.RecId"].GetString(),
						Name = typeName,
						TypeName = typeName,
						TypeId = typeRecId,
						DefVersion = r.tf["t.DefVersion"].GetString(),
						Details = r.tf["t.Details"].GetString(),
						Trigger = r.tf["t.TriggerDetails"].GetString(),
						ExceptionHandling = r.tf["t.ExceptionHandling"].GetString(),
						lastModified = r.tf["t.LastModDateTime"].FetchDateTime() ?? DateTime.MinValue,
						isActive = r.tf["t.IsActive"].FetchBool() == true,
						isPublished = r.tf["t.IsPublished"].FetchBool() == true
					});
				}
				return result;
			}
		}

		/// <summary>
		/// Finds the definition's type first, then searches that type's definitions for the id
		/// without regard to case, returning null when it is absent. An unknown id gives a null
		/// type, so GetScenarios returns every definition before the id match fails.
		/// </summary>
		public static WorkflowDefinition GetScenarioById(string id, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				var typeId = getWorkflowTypeIdOfDefinition(id, conn);
				return GetScenarios(typeId, false, context).FirstOrDefault(d => string.Equals(d.RecId, id, StringComparison.OrdinalIgnoreCase));
			}
		}

		/// <summary>
		/// Returns null when the scenario does not exist.
		/// </summary>
		public static string GetTriggerConfiguration(string scenarioId, ISessionContext context)
		{
			return GetScenarioById(scenarioId, context)?.Trigger;
		}

		/// <summary>
		/// Returns the first active, non-deleted definition of the type in DefVersion order, or
		/// null when there is none.
		/// </summary>
		public static string getActiveWorkflowDefinitionId(string wfTypeRecId, ISessionContext context)
		{
			return GetScenarios(wfTypeRecId, true, context).Select(d => d.RecId).FirstOrDefault();
		}

		/// <summary>
		/// Returns an empty string both for empty input and for a definition id with no row.
		/// </summary>
		public static string getWorkflowTypeId(string wfDefRecId, ISessionContext context)
		{
			if (string.IsNullOrEmpty(wfDefRecId))
			{
				return string.Empty;
			}

			using (var conn = new Connection(context))
			{
				return getWorkflowTypeIdOfDefinition(wfDefRecId, conn) ?? string.Empty;
			}
		}

		/// <summary>
		/// Lists workflow types by display name, skipping ExcludeWorkflowTypeId and, when BOType is
		/// non-empty, types of any other object type. A trailing '#' is trimmed on both sides, so
		/// BOType "Incident#" matches a stored "Incident". Name falls back to Name when DisplayName
		/// is null.
		/// </summary>
		public static List<DropdownItem> GetWorkflows(string BOType, string ExcludeWorkflowTypeId, ISessionContext context)
		{
			var objectType = (BOType ?? string.Empty).TrimEnd('#');
			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(WorkflowTypeTable, "t", null, null, null));
				q.AddFields("t.RecId", "t.Name", "t.DisplayName", "t.ObjectType");
				q.AddOrderBy(r => r.tf["t.DisplayName"]);

				var result = new List<DropdownItem>();
				foreach (Record r in q)
				{
					var recId = r.tf["t.RecId"].GetString();
					var type = (r.tf["t.ObjectType"].GetString() ?? string.Empty).TrimEnd('#');
					if (string.Equals(recId, ExcludeWorkflowTypeId, StringComparison.OrdinalIgnoreCase)
						|| (objectType.Length > 0 && !string.Equals(type, objectType, StringComparison.OrdinalIgnoreCase)))
					{
						continue;
					}

					result.Add(new DropdownItem { RecId = recId, Name = r.tf["t.DisplayName"].GetString() ?? r.tf["t.Name"].GetString() });
				}
				return result;
			}
		}

		/// <summary>
		/// Returns the name unchanged if no workflow type uses it. Otherwise it appends " (n)" with
		/// the lowest free n starting at 1, comparing without case: with "Approval" and "Approval
		/// (1)" taken, the result is "Approval (2)". Existing names come from GetWorkflows with no
		/// type filter.
		/// </summary>
		public static string GetUniqueWorkflowName(string originalWorkflowName, string objectType, ISessionContext context)
		{
			var existing = new HashSet<string>(GetWorkflows(string.Empty, null, context).Select(w => w.Name), StringComparer.OrdinalIgnoreCase);
			if (!existing.Contains(originalWorkflowName))
			{
				return originalWorkflowName;
			}

			var index = 1;
			string candidate;
			do
			{
				candidate = originalWorkflowName + " (" + index++ + ")";
			}
			while (existing.Contains(candidate));
			return candidate;
		}

		/// <summary>
		/// Stores the trigger XML, saving null as an empty string, on the definition whose RecId is
		/// scenarioId, and stamps UTC time and the login id. Runs on the caller's connection and
		/// returns true when at least one row changed.
		/// </summary>
		public static bool SaveTrigger(string id, string scenarioId, string contextBO, string xmlConfig, ISessionContext context, IConnection conn)
		{
			var update = new Update(WorkflowDefinitionTable) { Connection = conn };
			update.SetValue("TriggerDetails", xmlConfig ?? string.Empty);
			update.SetValue("LastModDateTime", DateTime.UtcNow);
			update.SetValue("LastModBy", context.LoginID());
			update.AddWhere(r => r.tf["RecId"] == scenarioId);
			return update.Execute() > 0;
		}

		/// <summary>
		/// Lists quick actions whose table ref equals BOType after ToTableRef. With includeShared,
		/// actions with no table ref are included too.
		/// </summary>
		public static List<DropdownItem> GetQuickActions(string actionType, string BOType, ISessionContext context, bool remoteOnly, bool includeShared)
		{
			var tableRef = ToTableRef(BOType);
			return ListQuickActions(actionType, context, remoteOnly,
				ref_ => string.Equals(ref_, tableRef, StringComparison.OrdinalIgnoreCase) || (includeShared && string.IsNullOrEmpty(ref_)));
		}

		public static List<DropdownItem> GetQuickActionsForGroupBO(string actionType, string BOType, ISessionContext context)
		{
			var tableRef = ToTableRef(BOType);
			// baseRef is tableRef up to and including its first '#'. For "Task" → "Task#", baseRef
			// equals tableRef, so every action under "Task#…" matches. For "Task.Assignment" only
			// "Task#Assignment" matches. Actions without a table ref never match here.
			var baseRef = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
			return ListQuickActions(actionType, context, false,
				ref_ => ref_ != null && (string.Equals(ref_, tableRef, StringComparison.OrdinalIgnoreCase)
					|| (tableRef == baseRef && ref_.StartsWith(baseRef, StringComparison.OrdinalIgnoreCase))));
		}

		/// <summary>
		/// Scans every definition row except wfDefinitionId. Returns true as soon as the ids that
		/// getQuickActionsUsed returns for a row's Details and ExceptionHandling include QAId,
		/// compared without case.
		/// </summary>
		public static bool isQuickActionShared(string QAId, string wfDefinitionId, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(WorkflowDefinitionTable, "t", null, null, null));
				q.AddFields("t.RecId", "t.Details", "t.ExceptionHandling");
				foreach (Record r in q)
				{
					if (string.Equals(r.tf["t.RecId"].GetString(), wfDefinitionId, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}

					var used = getQuickActionsUsed(r.tf["t.Details"].FetchString() ?? string.Empty, r.tf["t.ExceptionHandling"].FetchString() ?? string.Empty);
					if (used != null && used.Any(id => string.Equals(id, QAId, StringComparison.OrdinalIgnoreCase)))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Groups the workflow instances attached to a record by their definition. With
		/// fulfillmentPlan, BORecId is treated as a service request, and instances are matched
		/// against its fulfillment plan rows instead.
		/// </summary>
		public static List<WorkflowDefInstances> GetDefInstances(string BOType, string BORecId, string ExcludeWorkflowId, ISessionContext context, bool fulfillmentPlan)
		{
			var result = new List<WorkflowDefInstances>();
			using (var conn = new Connection(context))
			{
				var referenceIds = new List<string> { BORecId };
				if (fulfillmentPlan)
				{
					referenceIds = GetFulfillmentPlanIds(BORecId, conn);
				}

				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(WorkflowInstanceTable, "i", null, null, null));
				q.AddFields("i.RecId", "i.WorkflowDefinitionLink_RecID");
				q.AddWhere(r => SQLFunctions.In(r.tf["i.ReferenceLink_RecID"], referenceIds));
				q.AddOrderBy(r => r.tf["i.CreatedDateTime"]);
				// Builds pairs of definition id and instance id, oldest instance first. GroupBy
				// keeps first-seen order, so groups follow their earliest instance.
				var instances = q.Select(r => new KeyValuePair<string, string>(r.tf["i.WorkflowDefinitionLink_RecID"].GetString(), r.tf["i.RecId"].GetString())).ToList();

				// Groups whose definition shares the type of ExcludeWorkflowId are skipped; a
				// group whose type resolves to null is always kept.
				var excludeTypeId = getWorkflowTypeIdOfDefinition(ExcludeWorkflowId, conn);
				foreach (var group in instances.GroupBy(i => i.Key ?? string.Empty, StringComparer.OrdinalIgnoreCase))
				{
					var typeId = getWorkflowTypeIdOfDefinition(group.Key, conn);
					if (typeId != null && string.Equals(typeId, excludeTypeId, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}

					// A definition that does not resolve leaves Name as the raw id and both flags
					// false. Otherwise Name reads "type name (version)", e.g. "Approval (3)".
					// Instances that GetInstance cannot find are dropped.
					var definition = GetScenarios(typeId, false, context).FirstOrDefault(d => string.Equals(d.RecId, group.Key, StringComparison.OrdinalIgnoreCase));
					var item = new WorkflowDefInstances
					{
						RecId = group.Key,
						Name = definition == null ? group.Key : definition.Name + " (" + definition.DefVersion + ")",
						isActive = definition != null && definition.isActive,
						isPublished = definition != null && definition.isPublished,
						Instances = group.Select(i => GetInstance(i.Value, conn, context)).Where(i => i != null).ToList()
					};
					if (fulfillmentPlan)
					{
						// The template comes from the group's first instance only, and its name is
						// found by scanning every ServiceReqTemplate name.
						item.SRTId = GetServiceReqTempId(item.Instances.Select(i => i.RecId).FirstOrDefault(), conn);
						item.SRTName = GetNameList(conn, "ServiceReqTemplate", "Name").Where(t => string.Equals(t.RecId, item.SRTId, StringComparison.OrdinalIgnoreCase)).Select(t => t.Name).FirstOrDefault();
					}
					result.Add(item);
				}
			}
			return result;
		}

		/// <summary>
		/// Loads one instance by RecId on the caller's connection, or returns null if it is absent.
		/// Name first holds the definition id and is then replaced by the definition's name when it
		/// resolves. Empty Details fall back to the definition's Details, and the history rows are
		/// attached as blocks, oldest first.
		/// </summary>
		public static WorkflowInstance GetInstance(string InstanceId, IConnection conn, ISessionContext context)
		{
			var q = new Query(null) { Connection = conn };
			q.AddTable(new QuerySyntax.Table(WorkflowInstanceTable, "i", null, null, null));
			q.AddFields("i.RecId", "i.WorkflowDefinitionLink_RecID", "i.ReferenceLink_RecID", "i.ReferenceLink_Category", "i.Details", "i.Status",
				"i.ExceptionMessage", "i.CreatedDateTime", "i.CompletedDateTime");
			q.AddWhere(r => r.tf["i.RecId"] == InstanceId);
			// ContextBO joins category and record id with ':'. Both dates go through FormatDate,
			// so missing ones become empty strings.
			var instance = q.Select(r => new WorkflowInstance
			{
				RecId = r.tf["i.RecId"].GetString(),
				Name = r.tf["i.WorkflowDefinitionLink_RecID"].GetString(),
				ContextBO = r.tf["i.ReferenceLink_Category"].GetString() + ":" + r.tf["i.ReferenceLink_RecID"].GetString(),
				Details = r.tf["i.Details"].FetchString(),
				Status = r.tf["i.Status"].FetchString(),
				Exception = r.tf["i.ExceptionMessage"].FetchString(),
				CreatedDateTime = FormatDate(r.tf["i.CreatedDateTime"].FetchDateTime()),
				CompletedDateTime = FormatDate(r.tf["i.CompletedDateTime"].FetchDateTime())
			}).FirstOrDefault();
			if (instance == null)
			{
				return null;
			}

			var definitionId = instance.Name;
			var definition = GetScenarios(getWorkflowTypeIdOfDefinition(definitionId, conn), false, context)
				.FirstOrDefault(d => string.Equals(d.RecId, definitionId, StringComparison.OrdinalIgnoreCase));
			instance.Name = definition == null ? definitionId : definition.Name;
			instance.Version = definition == null ? null : definition.DefVersion;
			if (string.IsNullOrEmpty(instance.Details) && definition != null)
			{
				instance.Details = definition.Details;
			}

			var h = new Query(null) { Connection = conn };
			h.AddTable(new QuerySyntax.Table(WorkflowHistoryTable, "h", null, null, null));
			h.AddFields("h.RecId", "h.BlockId", "h.BlockName", "h.BlockTitle", "h.ExitName", "h.IsExecuting", "h.BlockException", "h.CreatedDateTime");
			h.AddWhere(r => r.tf["h.WorkflowInstanceLink_RecID"] == InstanceId);
			h.AddOrderBy(r => r.tf["h.CreatedDateTime"]);
			// DateTimeSort keeps the raw time, or DateTime.MinValue when it is missing, next to
			// the formatted string.
			instance.blocks = h.Select(r => new BlockHistory
			{
				RecId = r.tf["h.RecId"].GetString(),
				BlockId = r.tf["h.BlockId"].FetchString(),
				BlockName = r.tf["h.BlockName"].FetchString(),
				BlockTitle = r.tf["h.BlockTitle"].FetchString(),
				ExitName = r.tf["h.ExitName"].FetchString(),
				isExecuting = r.tf["h.IsExecuting"].FetchBool() == true,
				BlockException = r.tf["h.BlockException"].FetchString(),
				DateTimeSort = r.tf["h.CreatedDateTime"].FetchDateTime() ?? DateTime.MinValue,
				CreatedDateTime = FormatDate(r.tf["h.CreatedDateTime"].FetchDateTime())
			}).ToList();
			return instance;
		}

		/// <summary>
		/// Resolves the service request template behind an instance's reference. A category that
		/// does not start with ServiceReqTable, after trimming a trailing '#', gives an empty
		/// string. A category starting with ServiceReqFulfillmentPlanTable is first mapped from the
		/// plan row to its service request. That request's template link is returned, or an empty
		/// string when it is missing.
		/// </summary>
		public static string GetServiceReqTempId(string InstanceId, IConnection conn)
		{
			var q = new Query(null) { Connection = conn };
			q.AddTable(new QuerySyntax.Table(WorkflowInstanceTable, "i", null, null, null));
			q.AddFields("i.ReferenceLink_RecID", "i.ReferenceLink_Category");
			q.AddWhere(r => r.tf["i.RecId"] == InstanceId);
			var reference = q.Select(r => new { Id = r.tf["i.ReferenceLink_RecID"].GetString(), Category = r.tf["i.ReferenceLink_Category"].FetchString() ?? string.Empty }).FirstOrDefault();
			if (reference == null || !reference.Category.TrimEnd('#').StartsWith(ServiceReqTable, StringComparison.OrdinalIgnoreCase))
			{
				return string.Empty;
			}

			var requestId = reference.Id;
			if (reference.Category.StartsWith(ServiceReqFulfillmentPlanTable, StringComparison.OrdinalIgnoreCase))
			{
				var p = new Query(null) { Connection = conn };
				p.AddTable(new QuerySyntax.Table(ServiceReqFulfillmentPlanTable, "p", null, null, null));
				p.AddFields("p.ServiceReqLink_RecID");
				p.AddWhere(r => r.tf["p.RecId"] == reference.Id);
				requestId = p.Select(r => r.tf["p.ServiceReqLink_RecID"].GetString()).FirstOrDefault();
			}

			var s = new Query(null) { Connection = conn };
			s.AddTable(new QuerySyntax.Table(ServiceReqTable, "s", null, null, null));
			s.AddFields("s.ServiceReqTemplateLink_RecID");
			s.AddWhere(r => r.tf["s.RecId"] == requestId);
			return s.Select(r => r.tf["s.ServiceReqTemplateLink_RecID"].GetString()).FirstOrDefault() ?? string.Empty;
		}

		/// <summary>
		/// Returns an empty string for an empty id, when the template's fulfillment is not a
		/// FulfillmentWorkflowPlan, or when the plan has no workflow id.
		/// </summary>
		public static string getWorkflowForServiceReq(string SRTId, ISessionContext context)
		{
			if (string.IsNullOrEmpty(SRTId))
			{
				return string.Empty;
			}

			using (var conn = new Connection(context))
			{
				var plan = HEAT.ServiceCatalog.Controllers.FulfillmentController.GetFulfillmentByTemplateId(SRTId, conn, context)
					as HEAT.ServiceCatalog.Models.Fulfillment.FulfillmentWorkflowPlan;
				return plan == null ? string.Empty : plan.strWorkflowId ?? string.Empty;
			}
		}

		/// <summary>
		/// Builds a BusinessObjectMetaData whose collections are created up front, so they exist
		/// even with no parameters. It holds one field per parameter of template SRTId, sorted by n
		/// without case. A parameter with no type counts as "text". fieldType "all" keeps
		/// everything; otherwise a parameter is kept when its type occurs in fieldType, ignoring
		/// case, so "text,number" keeps both kinds.
		/// </summary>
		public static BusinessObjectMetaData getSRTParams(string SRTId, string fieldType, ISessionContext context)
		{
			var bo = new BusinessObjectMetaData { Fields = new List<FieldType>(), Relationships = new List<RelationshipType>(), RelatedTables = new List<RelatedTables>(), LifeCycle = new LifeCycle() };
			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table("ServiceReqTemplateParam", "p", null, null, null));
				q.AddFields("p.Name", "p.DisplayName", "p.ParameterType");
				q.AddWhere(r => r.tf["p.ParentLink_RecID"] == SRTId);
				foreach (Record r in q)
				{
					var type = r.tf["p.ParameterType"].FetchString() ?? "text";
					if (fieldType != "all" && (fieldType ?? string.Empty).IndexOf(type, StringComparison.OrdinalIgnoreCase) < 0)
					{
						continue;
					}

					var name = r.tf["p.Name"].GetString();
					bo.Fields.Add(new FieldType { n = r.tf["p.DisplayName"].FetchString() ?? name, i = name, r = true, t = type });
				}
			}
			bo.Fields.Sort((a, b) => string.Compare(a.n, b.n, StringComparison.OrdinalIgnoreCase));
			return bo;
		}

		/// <summary>
		/// Returns the ObjectId of the search whose Id is search, or null when no such search has a
		/// readable definition.
		/// </summary>
		public static string GetSearchBO(string search, ISessionContext context)
		{
			return ReadSearches(context, search).Select(s => s.Value.ObjectId).FirstOrDefault();
		}

		/// <summary>
		/// Lists searches defined on BOType, compared without case, sorted by name.
		/// </summary>
		public static List<DropdownItem> GetSearches(string BOType, ISessionContext context)
		{
			return ReadSearches(context, null)
				.Where(s => string.Equals(s.Value.ObjectId, BOType, StringComparison.OrdinalIgnoreCase))
				.Select(s => new DropdownItem { RecId = s.Key.RecId, Name = s.Key.Name })
				.OrderBy(s => s.Name)
				.ToList();
		}

		/// <summary>
		/// Reads all searches, or only searchId, and pairs each id and name with its deserialized
		/// definition. Rows with an empty definition, or one that deserializes to null, are left
		/// out.
		/// </summary>
		private static List<KeyValuePair<DropdownItem, HEAT.ObjectMatching.Models.SearchDefinition>> ReadSearches(ISessionContext context, string searchId)
		{
			var result = new List<KeyValuePair<DropdownItem, HEAT.ObjectMatching.Models.SearchDefinition>>();
			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table("Frs_def_searches", "t", null, null, null));
				q.AddFields("t.Id", "t.Name", "t.Definition");
				if (!string.IsNullOrEmpty(searchId))
				{
					q.AddWhere(r => r.tf["t.Id"] == searchId);
				}

				foreach (Record r in q)
				{
					var definition = r.tf["t.Definition"].FetchString();
					if (string.IsNullOrEmpty(definition))
					{
						continue;
					}

					var search = JsonReadWrite.JsonSerializer.Instance.Deserialize<HEAT.ObjectMatching.Models.SearchDefinition>(definition);
					if (search != null)
					{
						result.Add(new KeyValuePair<DropdownItem, HEAT.ObjectMatching.Models.SearchDefinition>(
							new DropdownItem { RecId = r.tf["t.Id"].GetString(), Name = r.tf["t.Name"].GetString() }, search));
					}
				}
			}
			return result;
		}

		public static List<DropdownItem> GetLDAPConfigurations(IConnection conn)
		{
			return GetNameList(conn, LDAPTable, "Name");
		}

		/// <summary>
		/// Lists table metadata under "CI#", shown by display name or, when there is none, by the
		/// table ref.
		/// </summary>
		public static List<DropdownItem> GetCMDB(ISessionContext context)
		{
			return Meta.Readonly.GetAll<ITableMetaDataBrief>(context, null)
				.Where(t => t != null && t.TableRef != null && t.TableRef.StartsWith("CI#", StringComparison.OrdinalIgnoreCase))
				.Select(t => new DropdownItem { RecId = t.TableRef, Name = t.DisplayName ?? t.TableRef })
				.OrderBy(t => t.Name)
				.ToList();
		}

		/// <summary>
		/// Lists users by display name, with RecId set to the login id; rows with a null login id
		/// are excluded. Team and department filter only when given. filter matches display names
		/// that start with it unless it is empty or "all", so "Jo" becomes Like "Jo%".
		/// </summary>
		public static List<DropdownItem> GetUsers(string team, string department, string filter, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(UserTable, "t", null, null, null));
				q.AddFields("t.LoginID", "t.DisplayName");
				if (!string.IsNullOrEmpty(team))
				{
					q.AddWhere(r => r.tf["t.Team"] == team);
				}
				if (!string.IsNullOrEmpty(department))
				{
					q.AddWhere(r => r.tf["t.Department"] == department);
				}
				if (!string.IsNullOrEmpty(filter) && filter != "all")
				{
					q.AddWhere(r => SQLFunctions.Like(r.tf["t.DisplayName"], (DataValue)(filter + "%")));
				}
				q.AddWhere(r => r.tf["t.LoginID"] != null);
				q.AddOrderBy(r => r.tf["t.DisplayName"]);
				return q.Select(r => new DropdownItem { RecId = r.tf["t.LoginID"].GetString(), Name = r.tf["t.DisplayName"].GetString() }).ToList();
			}
		}

		/// <summary>
		/// Returns the distinct OwnerTeam values of catalog entry catalogId; GetTaskCatalogOwner
		/// does the same for Owner.
		/// </summary>
		public static List<DropdownItem> GetTaskCatalogTeam(string catalogId, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				return GetTaskCatalogValues(conn, "OwnerTeam", r => r.tf["t.RecId"] == catalogId);
			}
		}

		public static List<DropdownItem> GetTaskCatalogOwner(string catalogId, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				return GetTaskCatalogValues(conn, "Owner", r => r.tf["t.RecId"] == catalogId);
			}
		}

		/// <summary>
		/// Keeps HOP records whose name or RecId equals, without case, an HoursOfOperation value of
		/// the catalog entry, and appends them after GetEmptyList's items. HOPs with an empty name
		/// are skipped.
		/// </summary>
		public static List<DropdownItem> GetHopsByTaskCatalog(string catalogId, IConnection conn)
		{
			var hops = GetTaskCatalogValues(conn, "HoursOfOperation", r => r.tf["t.RecId"] == catalogId);
			var result = GetEmptyList();
			result.AddRange(GetHops(conn).Where(h => h.Name != string.Empty && hops.Any(c => string.Equals(c.Name, h.Name, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(c.Name, h.RecId, StringComparison.OrdinalIgnoreCase))));
			return result;
		}

		/// <summary>
		/// Lists CI rows of type "Service" by name, appended after GetEmptyList's items.
		/// </summary>
		public static List<DropdownItem> GetServiceList(IConnection conn)
		{
			var q = new Query(null) { Connection = conn };
			q.AddTable(new QuerySyntax.Table("CI", "t", null, null, null));
			q.AddFields("t.RecId", "t.Name");
			q.AddWhere(r => r.tf["t.CIType"] == "Service");
			q.AddOrderBy(r => r.tf["t.Name"]);
			var result = GetEmptyList();
			result.AddRange(q.Select(r => new DropdownItem { RecId = r.tf["t.RecId"].GetString(), Name = r.tf["t.Name"].GetString() }));
			return result;
		}

		/// <summary>
		/// Returns the distinct owner teams across catalog entries linked to the service;
		/// GetServiceVendor does the same for Vendor.
		/// </summary>
		public static List<DropdownItem> GetServiceTeam(string serviceId, IConnection conn)
		{
			return GetTaskCatalogValues(conn, "OwnerTeam", r => r.tf["t.ServiceLink_RecID"] == serviceId);
		}

		public static List<DropdownItem> GetServiceVendor(string serviceId, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				return GetTaskCatalogValues(conn, "Vendor", r => r.tf["t.ServiceLink_RecID"] == serviceId);
			}
		}

		/// <summary>
		/// Returns catalog entries that match both the service and the owner team; the ByVendor
		/// variant matches the vendor instead.
		/// </summary>
		public static List<DropdownItem> GetTaskCatalogItems(string serviceId, string teamName, IConnection conn)
		{
			return GetTaskCatalogItems(conn, r => r.tf["t.ServiceLink_RecID"] == serviceId && r.tf["t.OwnerTeam"] == teamName);
		}

		public static List<DropdownItem> GetTaskCatalogItemsByVendor(string serviceId, string vendorName, IConnection conn)
		{
			return GetTaskCatalogItems(conn, r => r.tf["t.ServiceLink_RecID"] == serviceId && r.tf["t.Vendor"] == vendorName);
		}

		/// <summary>
		/// Lists task subtypes from metadata: refs that start with "Task#" and are longer than it,
		/// with '.' in place of '#'. taskList is split on commas and trimmed. An empty list keeps
		/// all; otherwise an entry must equal the lowercased RecId or display name, so
		/// "task.assignment" keeps "Task#Assignment".
		/// </summary>
		public static List<DropdownItem> GetTaskTypes(ISessionContext context, string taskList)
		{
			var wanted = (taskList ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();
			return Meta.Readonly.GetAll<ITableMetaDataBrief>(context, null)
				.Where(t => t != null && t.TableRef != null && t.TableRef.StartsWith("Task#", StringComparison.OrdinalIgnoreCase) && t.TableRef.Length > "Task#".Length)
				.Select(t => new DropdownItem { RecId = t.TableRef.Replace('#', '.'), Name = t.DisplayName ?? t.TableRef })
				.Where(t => wanted.Count == 0 || wanted.Contains(t.RecId.ToLower()) || wanted.Contains((t.Name ?? string.Empty).ToLower()))
				.OrderBy(t => t.Name)
				.ToList();
		}

		/// <summary>
		/// Deletes every BOType record whose keyFieldName equals keyFieldValue in one transaction
		/// and returns ExecuteAndCommit's response. An unknown type, or no matching record, adds an
		/// error and returns before anything is deleted, and leaving the using block disposes the
		/// uncommitted transaction.
		/// </summary>
		public static SaveAndActionResponse DeleteObject(string BOType, string keyFieldName, string keyFieldValue, ISessionContext context)
		{
			var response = new SaveAndActionResponse();
			var table = Meta.Readonly.Get<ITableMetaData>(ToTableRef(BOType), context);
			if (table == null)
			{
				response.errors.AddError(SaaS.WebUI.S._S("Business object {0} was not found.", BOType));
				return response;
			}

			using (var tran = new ObjectTransaction(context))
			{
				var q = new ObjectQuery(context, false) { Connection = tran.GetConnection() };
				var t = q.AddTable(table.TableRef);
				// Only primary keys are read, and each one gets its own AddDelete, so several
				// matches are all deleted.
				q.AddField(t.TableKey, table.PrimaryKeyFieldRef);
				q.AddWhere(r => r.of[t, keyFieldName] == keyFieldValue, false);
				var ids = q.Select(r => r.of[t, table.PrimaryKeyFieldRef].GetString()).ToList();
				if (ids.Count == 0)
				{
					response.errors.AddError(SaaS.WebUI.S._S("No {0} has {1} equal to {2}.", BOType, keyFieldName, keyFieldValue));
					return response;
				}

				foreach (var id in ids)
				{
					tran.AddDelete(table.TableRef, id);
				}
				return ObjectSave.ExecuteAndCommit(tran, response.errors, new global::DataLayer.ExecuteAction());
			}
		}

		/// <summary>
		/// Normalises a type name to table-ref form: "Incident" → "Incident#", "Task.Assignment" →
		/// "Task#Assignment", "CI#Computer" stays unchanged, and null → "#". The result always
		/// contains '#', which GetQuickActionsForGroupBO relies on.
		/// </summary>
		private static string ToTableRef(string BOType)
		{
			var type = BOType ?? string.Empty;
			return type.Contains("#") ? type : (type.Contains(".") ? type.Replace('.', '#') : type + "#");
		}

		/// <summary>
		/// Lists enabled quick actions that pass tableRefMatches, sorted by name. remoteOnly keeps
		/// only "RemoteScriptExecution" actions and ignores actionType; otherwise an empty
		/// actionType or "all" keeps every type.
		/// </summary>
		private static List<DropdownItem> ListQuickActions(string actionType, ISessionContext context, bool remoteOnly, Func<string, bool> tableRefMatches)
		{
			return Meta.Readonly.GetAll<IQuickActionMetaData>(context)
				.Where(a => a != null && !a.IsDisabled && tableRefMatches(a.TableRef))
				.Where(a => remoteOnly
					? string.Equals(a.ActionType, "RemoteScriptExecution", StringComparison.OrdinalIgnoreCase)
					: string.IsNullOrEmpty(actionType) || actionType == "all" || string.Equals(a.ActionType, actionType, StringComparison.OrdinalIgnoreCase))
				.Select(a => new DropdownItem { RecId = a.Id, Name = a.Name })
				.OrderBy(a => a.Name)
				.ToList();
		}

		/// <summary>
		/// Returns the RecIds of the fulfillment plan rows linked to the service request.
		/// </summary>
		private static List<string> GetFulfillmentPlanIds(string serviceReqId, IConnection conn)
		{
			var q = new Query(null) { Connection = conn };
			q.AddTable(new QuerySyntax.Table(ServiceReqFulfillmentPlanTable, "p", null, null, null));
			q.AddFields("p.RecId");
			q.AddWhere(r => r.tf["p.ServiceReqLink_RecID"] == serviceReqId);
			return q.Select(r => r.tf["p.RecId"].GetString()).ToList();
		}

		/// <summary>
		/// Formats with the invariant culture as year-month-day and 24-hour time with seconds; null
		/// gives an empty string.
		/// </summary>
		private static string FormatDate(DateTime? value)
		{
			return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
		}

		/// <summary>
		/// Returns the distinct non-empty values of one TaskCatalog field for rows matching where.
		/// Duplicates are removed without case, keeping the first spelling, then sorted, and each
		/// value serves as both RecId and Name.
		/// </summary>
		private static List<DropdownItem> GetTaskCatalogValues(IConnection conn, string field, System.Linq.Expressions.Expression<Func<Record, bool>> where)
		{
			var q = new Query(null) { Connection = conn };
			q.AddTable(new QuerySyntax.Table(TaskCatalogTable, "t", null, null, null));
			q.AddFields("t." + field);
			q.AddWhere(where);
			return q.Select(r => r.tf["t." + field].FetchString())
				.Where(v => !string.IsNullOrEmpty(v))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(v => v)
				.Select(v => new DropdownItem { RecId = v, Name = v })
				.ToList();
		}

		private static List<DropdownItem> GetTaskCatalogItems(IConnection conn, System.Linq.Expressions.Expression<Func<Record, bool>> where)
		{
			var q = new Query(null) { Connection = conn };
			q.AddTable(new QuerySyntax.Table(TaskCatalogTable, "t", null, null, null));
			q.AddFields("t.RecId", "t.Name");
			q.AddWhere(where);
			q.AddOrderBy(r => r.tf["t.Name"]);
			return q.Select(r => new DropdownItem { RecId = r.tf["t.RecId"].GetString(), Name = r.tf["t.Name"].GetString() }).ToList();
		}

		/// <summary>
		/// Reads RecId and one name column of any table, ordered by that column.
		/// </summary>
		private static List<DropdownItem> GetNameList(IConnection conn, string table, string nameField)
		{
			var q = new Query(null) { Connection = conn };
			q.AddTable(new QuerySyntax.Table(table, "t", null, null, null));
			q.AddFields("t.RecId", "t." + nameField);
			q.AddOrderBy(r => r.tf["t." + nameField]);
			var result = new List<DropdownItem>();
			foreach (Record r in q)
			{
				result.Add(new DropdownItem { RecId = r.tf["t.RecId"].GetString(), Name = r.tf["t." + nameField].GetString() });
			}
			return result;
		}

		/// <summary>
		/// Maps type RecId to name without case. Null ids are dropped because dictionary keys
		/// cannot be null, and ids that differ only in case keep the first row.
		/// </summary>
		private static Dictionary<string, string> GetWorkflowTypeNames(IConnection conn)
		{
			return GetNameList(conn, WorkflowTypeTable, "Name")
				.Where(i => i.RecId != null)
				.GroupBy(i => i.RecId, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns the type link of the first definition row with that RecId, or null when there is
		/// none.
		/// </summary>
		private static string getWorkflowTypeIdOfDefinition(string wfDefRecId, IConnection conn)
		{
			var q = new Query(null) { Connection = conn };
			q.AddTable(new QuerySyntax.Table(WorkflowDefinitionTable, "t", null, null, null));
			q.AddFields("t.WorkflowTypeLink_RecID");
			q.AddWhere(r => r.tf["t.RecId"] == wfDefRecId);
			foreach (Record r in q)
			{
				return r.tf["t.WorkflowTypeLink_RecID"].GetString();
			}
			return null;
		}
	}
}
