/*
 * Updates and deletes rows of the global constants table on a single connection. When
 * ChangeLogHelper says a change needs logging, change-log XML is recorded before and after it.
 * Deletion refuses unknown and system constants, then refreshes the constant cache and returns the
 * full current list.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.WebUI.MetadataServices;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.Services
{
	public partial class GlobalConstantController
	{
		private const string GlobalConstantsTable = "Bradalin_def_global_constants";

		/// <summary>
		/// Returns true for a null or empty list; otherwise it returns true only when at least one
		/// constant's row was updated. Each value goes through ValidateValueWithItsType before its
		/// row is written.
		/// </summary>
		private static bool UpdateGlobalConstant(List<GlobalConstant> updateGCList, ISessionContext context)
		{
			if (updateGCList == null || updateGCList.Count == 0)
			{
				// nothing to update: no constant was changed elsewhere
				return true;
			}

			bool updated = false;
			using (var conn = new Connection(context))
			{
				foreach (GlobalConstant gc in updateGCList)
				{
					ValidateValueWithItsType(gc.Value, gc.Type);

					ChangeLogState changeLogState;
					bool logChange = ChangeLogHelper.IsChangeLogRequired(context, "update", gc.Name, GlobalConstantsTable + "#", out changeLogState);
					DataAccess da = logChange ? new DataAccess() : null;
					if (logChange)
					{
						// The old snapshot has to be read before the update so that the log can
						// show both states.
						changeLogState.OldXml = da.Get(conn, changeLogState.Bo, changeLogState.ObjectId);
					}

					var update = new Update(GlobalConstantsTable) { Connection = conn };
					update.SetValue("Value", gc.Value);
					update.SetValue("Type", gc.Type);
					update.SetValue("Description", gc.Description);
					// Stamps the modification time in UTC together with the current login.
					update.SetValue("LastModDateTime", DateTime.UtcNow);
					update.SetValue("LastModBy", context.LoginID());
					// Rows are matched by Name, not by RecId.
					update.AddWhere(r => r.tf["Name"] == (DataValue)gc.Name);
					if (update.Execute() > 0)
					{
						updated = true;
						if (logChange)
						{
							// The new snapshot and the log entry are written only when the update
							// touched a row.
							changeLogState.NewXml = da.Get(conn, changeLogState.Bo, changeLogState.ObjectId);
							ChangeLogger.LogChangeLog(context, conn, new[] { changeLogState });
						}
					}
				}
			}

			return updated;
		}
			public static GlobalConstantResponse deleteGlobalConstantById(string recId, ISessionContext context)
		{
			string name = null;
			bool isSystem = false;
			// IsSystem is read only when the table has that column; without the column, no
			// constant counts as a system constant.
			bool hasSystemColumn = CheckColumnExists("IsSystem", context);
			using (var conn = new Connection(context))
			{
				var query = new Query { Connection = conn };
				query.AddTable(new QuerySyntax.Table(GlobalConstantsTable, "t"));
				query.AddFields("t.Name");
				if (hasSystemColumn)
				{
					query.AddFields("t.IsSystem");
				}
				query.AddWhere(r => r.tf["t.RecId"] == (DataValue)recId);
				// If several rows match, the last one read sets name and isSystem.
				foreach (Record r in query)
				{
					name = r.tf["t.Name"].GetString();
					// A null IsSystem counts as false.
					isSystem = hasSystemColumn && r.tf["t.IsSystem"].FetchBool() == true;
				}

				if (name == null)
				{
					return new GlobalConstantResponse { ok = false, message = "Global constant not found.", data = null };
				}

				if (isSystem)
				{
					return new GlobalConstantResponse { ok = false, message = "System global constants cannot be deleted.", data = null };
				}

				ChangeLogState changeLogState;
				bool logChange = ChangeLogHelper.IsChangeLogRequired(context, "delete", name, GlobalConstantsTable + "#", out changeLogState);
				if (logChange)
				{
					// The snapshot is taken before the delete, while the row still exists.
					changeLogState.OldXml = new DataAccess().Get(conn, changeLogState.Bo, changeLogState.ObjectId);
				}

				var delete = new Delete(GlobalConstantsTable) { Connection = conn };
				delete.AddWhere(r => r.tf["RecId"] == (DataValue)recId);
				delete.Execute();

				if (logChange)
				{
					ChangeLogger.LogChangeLog(context, conn, new[] { changeLogState });
				}
			}

			// Runs after the connection is disposed, and only once the delete has gone through.
			UpdateGlobalConstantCache(context, new GlobalConstant { RecId = recId, Name = name });

			// data carries the whole list as it stands after the delete, so the caller can redraw
			// it.
			return new GlobalConstantResponse { ok = true, message = string.Empty, data = getAllGlobalConstants(context) };
		}
	}
}
