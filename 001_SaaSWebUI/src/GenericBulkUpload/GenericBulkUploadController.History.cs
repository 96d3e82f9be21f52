/*
 * Finds pipelines by record id or by name, and reads pipeline history. LoadPipelineHistory filters
 * on pipeline name in the query and sorts newest first. It then applies the date range and the
 * object-name filter in memory and pages the filtered list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.GenericBulkUpload
{
	public sealed partial class GenericBulkUploadController
	{
		private const string PipelineHistoryTable = "Frs_ops_gbu_pipeline_history";

		public PipelineResult GetPipeline(string recId)
		{
			return this.GetPipeline(r => r.tf["RecId"] == (DataValue)recId);
		}

		public PipelineResult GetPipelineByName(string pipelineName)
		{
			return this.GetPipeline(r => r.tf["Name"] == (DataValue)pipelineName);
		}

		public object LoadPipelineHistory(string pipelineName, string objectName, DateTime? minDate, DateTime? maxDate, long offset, long count)
		{
			using (var conn = new Connection(this.sessionContext))
			using (var query = new Query())
			{
				query.Connection = conn;
				query.AddTables(PipelineHistoryTable);
				query.AddFields("RecId", "PipelineName", "Success", "Errors", "EventDate", "Details", "CreatedBy");
				// An empty pipeline name adds no filter, so history for all pipelines is read.
				if (!string.IsNullOrEmpty(pipelineName))
				{
					query.AddWhere(r => r.tf["PipelineName"] == (DataValue)pipelineName);
				}
				query.AddOrderBy(r => r.tf["EventDate"], MetaDataDefinition.OrderByDirection.Descending);

				var items = new List<object>();
				foreach (var row in query)
				{
					var eventDate = row.tf["EventDate"].FetchDateTime();
					// Both bounds are inclusive, so a row dated exactly at minDate or maxDate is
					// kept, and a null bound is ignored.
					if ((minDate.HasValue && eventDate < minDate) || (maxDate.HasValue && eventDate > maxDate))
					{
						continue;
					}

					var details = row.tf["Details"].FetchString();
					// An object name keeps only rows whose Details contain it, ignoring case; rows
					// with null Details are then dropped.
					if (!string.IsNullOrEmpty(objectName) && (details == null || details.IndexOf(objectName, StringComparison.OrdinalIgnoreCase) < 0))
					{
						continue;
					}

					items.Add(new
					{
						RecId = row.tf["RecId"].FetchString(),
						PipelineName = row.tf["PipelineName"].FetchString(),
						Success = row.tf["Success"].FetchInt(),
						Errors = row.tf["Errors"].FetchInt(),
						EventDate = eventDate,
						Details = details,
						CreatedBy = row.tf["CreatedBy"].FetchString()
					});
				}

				// total counts all filtered rows, not only the page. With 25 matches, offset 20
				// and count 10, total is 25 and 5 items come back. A count of 0 or less returns
				// everything after the offset.
				var page = items.Skip((int)Math.Max(0, offset));
				if (count > 0)
				{
					page = page.Take((int)count);
				}

				return new { total = items.Count, items = page.ToList() };
			}
		}
	}
}
