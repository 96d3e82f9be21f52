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
		public const string WorkflowTypeTable = "Frs_def_workflow_type";
		public const string WorkflowDefinitionTable = "Frs_def_workflow_definition";

		public static List<WorkflowDefinition> GetScenarios(string typeId, bool activeOnly, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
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
					if (r.tf["t.IsDeleted"].FetchBool() == true || (activeOnly && r.tf["t.IsActive"].FetchBool() != true))
					{
						continue;
					}

					var typeRecId = r.tf["t.WorkflowTypeLink_RecID"].GetString();
					string typeName;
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

		public static WorkflowDefinition GetScenarioById(string id, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				var typeId = getWorkflowTypeIdOfDefinition(id, conn);
				return GetScenarios(typeId, false, context).FirstOrDefault(d => string.Equals(d.RecId, id, StringComparison.OrdinalIgnoreCase));
			}
		}

		public static string GetTriggerConfiguration(string scenarioId, ISessionContext context)
		{
			return GetScenarioById(scenarioId, context)?.Trigger;
		}

		public static string getActiveWorkflowDefinitionId(string wfTypeRecId, ISessionContext context)
		{
			return GetScenarios(wfTypeRecId, true, context).Select(d => d.RecId).FirstOrDefault();
		}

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

		public static bool SaveTrigger(string id, string scenarioId, string contextBO, string xmlConfig, ISessionContext context, IConnection conn)
		{
			var update = new Update(WorkflowDefinitionTable) { Connection = conn };
			update.SetValue("TriggerDetails", xmlConfig ?? string.Empty);
			update.SetValue("LastModDateTime", DateTime.UtcNow);
			update.SetValue("LastModBy", context.LoginID());
			update.AddWhere(r => r.tf["RecId"] == scenarioId);
			return update.Execute() > 0;
		}

		public static List<DropdownItem> GetQuickActions(string actionType, string BOType, ISessionContext context, bool remoteOnly, bool includeShared)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetQuickActionsForGroupBO(string actionType, string BOType, ISessionContext context)
		{
			throw new NotImplementedException();
		}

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

		public static List<WorkflowDefInstances> GetDefInstances(string BOType, string BORecId, string ExcludeWorkflowId, ISessionContext context, bool fulfillmentPlan)
		{
			throw new NotImplementedException();
		}

		public static WorkflowInstance GetInstance(string InstanceId, IConnection conn, ISessionContext context)
		{
			throw new NotImplementedException();
		}

		public static string GetServiceReqTempId(string InstanceId, IConnection conn)
		{
			throw new NotImplementedException();
		}

		public static string getWorkflowForServiceReq(string SRTId, ISessionContext context)
		{
			throw new NotImplementedException();
		}

		public static BusinessObjectMetaData getSRTParams(string SRTId, string fieldType, ISessionContext context)
		{
			throw new NotImplementedException();
		}

		public static string GetSearchBO(string search, ISessionContext context)
		{
			return ReadSearches(context, search).Select(s => s.Value.ObjectId).FirstOrDefault();
		}

		public static List<DropdownItem> GetSearches(string BOType, ISessionContext context)
		{
			return ReadSearches(context, null)
				.Where(s => string.Equals(s.Value.ObjectId, BOType, StringComparison.OrdinalIgnoreCase))
				.Select(s => new DropdownItem { RecId = s.Key.RecId, Name = s.Key.Name })
				.OrderBy(s => s.Name)
				.ToList();
		}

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

		public static List<DropdownItem> GetCMDB(ISessionContext context)
		{
			return Meta.Readonly.GetAll<ITableMetaDataBrief>(context, null)
				.Where(t => t != null && t.TableRef != null && t.TableRef.StartsWith("CI#", StringComparison.OrdinalIgnoreCase))
				.Select(t => new DropdownItem { RecId = t.TableRef, Name = t.DisplayName ?? t.TableRef })
				.OrderBy(t => t.Name)
				.ToList();
		}

		public static List<DropdownItem> GetUsers(string team, string department, string filter, ISessionContext context)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetTaskCatalogTeam(string catalogId, ISessionContext context)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetTaskCatalogOwner(string catalogId, ISessionContext context)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetHopsByTaskCatalog(string catalogId, IConnection conn)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetServiceList(IConnection conn)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetServiceTeam(string serviceId, IConnection conn)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetServiceVendor(string serviceId, ISessionContext context)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetTaskCatalogItems(string serviceId, string teamName, IConnection conn)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetTaskCatalogItemsByVendor(string serviceId, string vendorName, IConnection conn)
		{
			throw new NotImplementedException();
		}

		public static List<DropdownItem> GetTaskTypes(ISessionContext context, string taskList)
		{
			throw new NotImplementedException();
		}

		public static SaveAndActionResponse DeleteObject(string BOType, string keyFieldName, string keyFieldValue, ISessionContext context)
		{
			throw new NotImplementedException();
		}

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

		private static Dictionary<string, string> GetWorkflowTypeNames(IConnection conn)
		{
			return GetNameList(conn, WorkflowTypeTable, "Name")
				.Where(i => i.RecId != null)
				.GroupBy(i => i.RecId, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
		}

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
