/*
 * Saves and reads the JSON diagram of a quick action. Saving checks its arguments and that the
 * JSON parses, then loads the stored metadata and clones it to a writable copy. It sets the new
 * diagram on the copy, checks update permissions against the original, and rewrites goto targets
 * from diagram cell ids to saved action ids. It then writes the copy through the repository and
 * runs the action's post-save hook. Reading bypasses the repository and queries the DiagramDef
 * column of the QuickAction table directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.QueryExecutor;
using DataLayer.Revisions.R1;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.QuickActions
{
	public class QuickActionsDiagramService
	{
		private ISessionContext _sessionContext;
		private IConnection _connection;

		private IMetaDataRepository _metaDataRepo;
		private IQueryExecutor _queryExecutor;

		/// <summary>
		/// A connection is required; the repository falls back to Meta.Writable and the executor to
		/// one built on the given connection.
		/// </summary>
		public QuickActionsDiagramService(ISessionContext sessionContext, IConnection connection, IMetaDataRepository metaDataRepository = null, IQueryExecutor queryExecutor = null)
		{
			_sessionContext = sessionContext;
			_connection = connection ?? throw new ArgumentNullException(nameof(connection));
			_metaDataRepo = metaDataRepository ?? Meta.Writable;
			_queryExecutor = queryExecutor ?? new QueryExecutor(connection);
		}

		public QuickActionMetaData SaveQuickActionDiagramDef(string actionDiagram, string actionId)
		{
			if (string.IsNullOrEmpty(actionId))
			{
				throw new ArgumentNullException("Action ID is required to save diagram".S());
			}

			if (string.IsNullOrEmpty(actionDiagram))
			{
				throw new ArgumentNullException("Action diagram provided is null or empty".S());
			}

			if (!IsValidJSON(actionDiagram))
			{
				throw new Exception("Quick Action diagram provided is not valid JSON.".S());
			}

			var metadata = _metaDataRepo.Get<QuickActionMetaData>(actionId, _sessionContext, _connection);
			// Edits go to the writable clone, so the fetched metadata stays unchanged and can be
			// passed to the permission check as the old state.
			var quickActionMetaData = metadata?.CloneToWritable();
			if (quickActionMetaData == null)
			{
				throw new Exception(("Could not find quick action with ID '" + actionId + "'").S());
			}

			quickActionMetaData.DiagramDef = actionDiagram;

			// This runs after DiagramDef is set, so the check compares the edited metadata against
			// the stored one.
			AssertMetaDataPermissions(quickActionMetaData, metadata);
			// This must come before Update so that goto targets are stored as saved action ids
			// rather than diagram cell ids.
			ResolveGotoDestinations(quickActionMetaData);

			QuickActionMetaData quickActionMetaDataUpdated = _metaDataRepo.Update(quickActionMetaData, _sessionContext, _connection);

			AfterSaveQuickAction(quickActionMetaDataUpdated, _sessionContext);

			return quickActionMetaDataUpdated;
		}

		public string GetQuickActionDiagram(string actionId)
		{
			if (string.IsNullOrEmpty(actionId))
			{
				throw new ArgumentNullException("Action ID is required".S());
			}

			// Fills in the connection or the executor only where one is still null.
			CreateConnectionAndExecutor();

			{
				string result = null;
				var results = _queryExecutor.ExecuteQueryWithResults(q =>
				{
					q.SelectFrom("QuickAction");
					q.Select("DiagramDef");
					q.Where("Id").IsEqualTo(actionId);
				});
				// The `!= true` comparison treats both a null and an empty result as not found.
				if (results?.Any() != true)
				{
					throw new Exception(("Action with ID " + actionId + " could not be found.").S());
				}

				// Returns the DiagramDef of the first record; any further rows are ignored.
				foreach (var record in results)
				{
					return record.tf["DiagramDef"].GetString();
				}

				return result;
			}
		}

		private void CreateConnectionAndExecutor()
		{
			_connection ??= new Connection(_sessionContext);
			_queryExecutor ??= new QueryExecutor(_connection);
		}

		public virtual void AfterSaveQuickAction(QuickActionMetaData meta, ISessionContext context)
		{
			var instance = SystemActionDef.GetRuntimeInstance(meta);
			instance.AfterSaveQuickActionDefinition(context);
		}

		public virtual void AssertMetaDataPermissions(
			QuickActionMetaData quickActionMetaData,
			QuickActionMetaData oldMetaData)
		{
			MetaDataPermissionsController.ValidateMetaPermissions<QuickActionMetaData>(quickActionMetaData, oldMetaData,
				quickActionMetaData.TableRef, Op.Update, _sessionContext,
				null);
		}

		private bool IsValidJSON(string json)
		{
			try
			{
				JObjectCustomWrapper.Parse(json);
                return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Holds only the parts of the diagram JSON that goto resolution reads.
		/// </summary>
		private class QuickActionDiagramDef
		{
			public List<Cell> Cells { get; set; }
		}

		private class Cell
		{
			public string Type { get; set; }
			public string Id { get; set; }
			public string SavedId { get; set; }
		}

		/// <summary>
		/// For example, a cell of type "app.BoBlocks" with Id "c1" and SavedId "a7" turns a goto
		/// target of "c1" into "a7". Targets that match no such cell stay as they are, and
		/// ToDictionary throws if two such cells share an Id.
		/// </summary>
		private static void ResolveGotoDestinations(QuickActionMetaData action)
		{
			// Only composite actions hold sub-actions, so other actions are left unchanged.
			if (action is not CompositeActionMetaData compositeActionMetaData) return;
			List<GotoActionActionMetaData> gotoActions =
				compositeActionMetaData.actions.Where(a => a is GotoActionActionMetaData).Cast<GotoActionActionMetaData>().ToList();
			if (!gotoActions.Any())
			{
				return;
			}

			QuickActionDiagramDef actionDiagram =
				JsonSerializer.Instance.Deserialize<QuickActionDiagramDef>(compositeActionMetaData.DiagramDef);
			Dictionary<string, string> locationToSavedActionId = actionDiagram.Cells.Where(c => c.Type == "app.BoBlocks")
				.ToDictionary(c => c.Id, c => c.SavedId);

			foreach (GotoActionActionMetaData gotoAction in gotoActions)
			{
				if (locationToSavedActionId.ContainsKey(gotoAction.TargetActionId))
				{
					gotoAction.TargetActionId = locationToSavedActionId[gotoAction.TargetActionId];
				}
			}
		}
	}
}
