/*
 * Reads and writes bulk-upload pipeline storage: mappings and data processors listed by pipeline
 * id, the pipeline row, its schedule entry, and the API key records. UpdatePipeline writes the
 * pipeline row, then saves its mapping and data processor when the pipeline refers to them, and
 * copies their ids back. Every method except the two Load methods uses the caller's connection, so
 * several calls can share one connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SaaS.WebUI.GenericBulkUpload
{
	using DataLayer = global::DataLayer;

	public sealed partial class GenericBulkUploadController
	{
		/// <summary>
		/// Matched against both the InternalCodeTag of an API key and the Name of an API key group.
		/// </summary>
		private const string ApiKeyGroupName = "GBU";

		/// <summary>
		/// Returns every mapping row with this PipelineId, fully read into a list before the
		/// connection closes; with no match the list is empty.
		/// </summary>
		public IEnumerable<MappingResult> LoadMappings(string pipelineId)
		{
			using (var conn = new DataLayer.Connection(this.sessionContext))
			using (var query = new DataLayer.Query())
			{
				query.Connection = conn;
				query.AddTables("Frs_ops_gbu_mapping");
				query.AddFields("RecId", "PipelineId", "Name", "TargetObject", "Configuration", "ConfigFilename");
				query.AddWhere(r => r.tf["PipelineId"] == (DataLayer.DataValue)pipelineId);

				var mappings = new List<MappingResult>();
				foreach (var row in query)
				{
					mappings.Add(new MappingResult
					{
						RecId = row.tf["RecId"].FetchString(),
						PipelineId = row.tf["PipelineId"].FetchString(),
						MappingName = row.tf["Name"].FetchString(),
						MappingTargetObject = row.tf["TargetObject"].FetchString(),
						MappingConfiguration = row.tf["Configuration"].FetchString(),
						MappingConfigFilename = row.tf["ConfigFilename"].FetchString()
					});
				}
				return mappings;
			}
		}

		/// <summary>
		/// Works like LoadMappings; the Configuration column comes back as
		/// DataProcessorTransformation.
		/// </summary>
		public IEnumerable<DataProcessorResult> LoadDataProcessors(string pipelineId)
		{
			using (var conn = new DataLayer.Connection(this.sessionContext))
			using (var query = new DataLayer.Query())
			{
				query.Connection = conn;
				query.AddTables("Frs_ops_gbu_dataprocessor");
				query.AddFields("RecId", "PipelineId", "Name", "Type", "Configuration");
				query.AddWhere(r => r.tf["PipelineId"] == (DataLayer.DataValue)pipelineId);

				var dataProcessors = new List<DataProcessorResult>();
				foreach (var row in query)
				{
					dataProcessors.Add(new DataProcessorResult
					{
						RecId = row.tf["RecId"].FetchString(),
						PipelineId = row.tf["PipelineId"].FetchString(),
						DataProcessorName = row.tf["Name"].FetchString(),
						DataProcessorType = row.tf["Type"].FetchString(),
						DataProcessorTransformation = row.tf["Configuration"].FetchString()
					});
				}
				return dataProcessors;
			}
		}

		// "Daily, starting 01/02/2020" from the schedule entry the pipeline runs on.
		private string GetScheduleDescription(string scheduleId, DataLayer.IConnection connection)
		{
			using (var query = new DataLayer.Query())
			{
				query.Connection = connection;
				query.AddTables(GenericBulkUploadController.ScheduleTable);
				query.AddFields("ScheduleEntryType", "StartDate");
				query.AddWhere(r => r.tf["RecId"] == (DataLayer.DataValue)scheduleId);
				foreach (var row in query)
				{
					// A null type becomes empty, and a trailing "Schedule" is cut off, so
					// "DailySchedule" becomes "Daily".
					var type = row.tf["ScheduleEntryType"].FetchString() ?? string.Empty;
					if (type.EndsWith("Schedule", StringComparison.Ordinal))
					{
						type = type.Substring(0, type.Length - "Schedule".Length);
					}
					// The date is added only when StartDate holds a DateTime, using the invariant
					// short date pattern MM/dd/yyyy; otherwise only the type is returned.
					var startDate = row.tf["StartDate"].GetValue();
					return startDate is DateTime date
						? string.Format(CultureInfo.InvariantCulture, "{0}, starting {1:d}", type, date)
						: type;
				}
				// Reached only when no schedule row has this id.
				return string.Empty;
			}
		}

		/// <summary>
		/// ScheduleId is cleared even when it was already blank. The pipeline row is rewritten only
		/// when updatePipeline is true, so a caller passing false must save the pipeline itself.
		/// </summary>
		private void RemoveSchedule(PipelineResult pipeline, DataLayer.IConnection connection, bool updatePipeline)
		{
			if (!string.IsNullOrEmpty(pipeline.ScheduleId))
			{
				this.DeleteRecord(pipeline.ScheduleId, GenericBulkUploadController.ScheduleTable, connection);
			}
			pipeline.ScheduleId = null;
			if (updatePipeline)
			{
				this.UpdatePipeline(pipeline, connection);
			}
		}

		/// <summary>
		/// Sets all ten pipeline columns from the object on each call, for the row whose RecId
		/// matches.
		/// </summary>
		private void UpdatePipeline(PipelineResult pipeline, DataLayer.IConnection connection)
		{
			using (var update = new DataLayer.Update("Frs_ops_gbu_pipeline"))
			{
				update.Connection = connection;
				update.SetValue("Name", pipeline.Name);
				update.SetValue("LocationType", pipeline.LocationType);
				update.SetValue("Location", pipeline.Location);
				update.SetValue("TimeZone", pipeline.TimeZone);
				update.SetValue("Username", pipeline.Username);
				update.SetValue("Password", pipeline.Password);
				update.SetValue("WorkflowId", pipeline.WorkflowId);
				update.SetValue("ScheduleId", pipeline.ScheduleId);
				update.SetValue("EnableSchedule", pipeline.EnableSchedule);
				update.SetValue("ScheduleType", pipeline.ScheduleType);
				update.AddWhere(r => r.tf["RecId"] == (DataLayer.DataValue)pipeline.RecId);
				update.Execute();
			}

			// A mapping is saved when the pipeline has configuration text or already links a
			// mapping record; the id the mapping holds after SaveMapping is copied back onto the
			// pipeline.
			if (pipeline.MappingConfiguration != null || !string.IsNullOrEmpty(pipeline.MappingRecId))
			{
				var mapping = new MappingResult
				{
					RecId = pipeline.MappingRecId,
					PipelineId = pipeline.RecId,
					MappingName = pipeline.MappingName,
					MappingConfiguration = pipeline.MappingConfiguration,
					MappingConfigFilename = pipeline.MappingConfigFilename,
					MappingTargetObject = pipeline.MappingTargetObject
				};
				this.SaveMapping(connection, mapping);
				pipeline.MappingRecId = mapping.RecId;
			}

			// The data processor follows the same rule, triggered by a DataProcessorType or an
			// existing DataProcessorRecId.
			if (pipeline.DataProcessorType != null || !string.IsNullOrEmpty(pipeline.DataProcessorRecId))
			{
				var dataProcessor = new DataProcessorResult
				{
					RecId = pipeline.DataProcessorRecId,
					PipelineId = pipeline.RecId,
					DataProcessorName = pipeline.DataProcessorName,
					DataProcessorType = pipeline.DataProcessorType,
					DataProcessorTransformation = pipeline.DataProcessorTransformation
				};
				this.SaveDataProcessor(connection, dataProcessor);
				pipeline.DataProcessorRecId = dataProcessor.RecId;
			}
		}

		/// <summary>
		/// Overwrites the five mapping columns on the row with mapping.RecId and leaves RecId
		/// itself unchanged.
		/// </summary>
		public void UpdateMapping(DataLayer.IConnection connection, MappingResult mapping)
		{
			using (var update = new DataLayer.Update("Frs_ops_gbu_mapping"))
			{
				update.Connection = connection;
				update.SetValue("PipelineId", mapping.PipelineId);
				update.SetValue("Name", mapping.MappingName);
				update.SetValue("TargetObject", mapping.MappingTargetObject);
				update.SetValue("Configuration", mapping.MappingConfiguration);
				update.SetValue("ConfigFilename", mapping.MappingConfigFilename);
				update.AddWhere(r => r.tf["RecId"] == (DataLayer.DataValue)mapping.RecId);
				update.Execute();
			}
		}

		/// <summary>
		/// Overwrites the four data processor columns; DataProcessorTransformation is written to
		/// Configuration.
		/// </summary>
		public void UpdateDataProcessor(DataLayer.IConnection connection, DataProcessorResult dataProcessor)
		{
			using (var update = new DataLayer.Update("Frs_ops_gbu_dataprocessor"))
			{
				update.Connection = connection;
				update.SetValue("PipelineId", dataProcessor.PipelineId);
				update.SetValue("Name", dataProcessor.DataProcessorName);
				update.SetValue("Type", dataProcessor.DataProcessorType);
				update.SetValue("Configuration", dataProcessor.DataProcessorTransformation);
				update.AddWhere(r => r.tf["RecId"] == (DataLayer.DataValue)dataProcessor.RecId);
				update.Execute();
			}
		}

		/// <summary>
		/// Deletes by RecId from whichever table is named; an id that matches no row deletes
		/// nothing.
		/// </summary>
		private void DeleteRecord(string recId, string tableName, DataLayer.IConnection connection)
		{
			using (var delete = new DataLayer.Delete(tableName))
			{
				delete.Connection = connection;
				delete.AddWhere(r => r.tf["RecId"] == (DataLayer.DataValue)recId);
				delete.Execute();
			}
		}

		// The GBU api key is the record id of the key tagged "GBU".
		private string GetGBUApiKey(DataLayer.IConnection connection)
		{
			using (var query = new DataLayer.Query())
			{
				query.Connection = connection;
				query.AddTables("Frs_data_api_key");
				query.AddFields("RecId");
				query.AddWhere(r => r.tf["InternalCodeTag"] == (DataLayer.DataValue)ApiKeyGroupName);
				// Only the first tagged row is read; with none, null is returned.
				foreach (var row in query)
				{
					return row.tf["RecId"].FetchString();
				}
				return null;
			}
		}

		/// <summary>
		/// Returns true as soon as one group row has the name; the loop only tests whether any row
		/// exists.
		/// </summary>
		private bool GBUGroupExists(DataLayer.IConnection connection)
		{
			using (var query = new DataLayer.Query())
			{
				query.Connection = connection;
				query.AddTables("Frs_data_api_key_group");
				query.AddFields("Name");
				query.AddWhere(r => r.tf["Name"] == (DataLayer.DataValue)ApiKeyGroupName);
				foreach (var row in query)
				{
					return true;
				}
				return false;
			}
		}
	}
}
