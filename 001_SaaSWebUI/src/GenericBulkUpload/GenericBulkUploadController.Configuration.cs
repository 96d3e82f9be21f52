/*
 * Replaces a pipeline's mapping configuration with the given bytes decoded as UTF-8, then saves
 * the pipeline.
 */
using System;
using System.Text;

namespace SaaS.WebUI.GenericBulkUpload
{
	public sealed partial class GenericBulkUploadController
	{
		public void UpdatePipelineConfiguration(string pipelineId, byte[] data)
		{
			// Null or empty data and an unknown pipeline id both throw ArgumentException before
			// anything is written.
			if (data == null || data.Length == 0)
			{
				throw new ArgumentException("Mapping configuration is empty.", "data");
			}

			var pipeline = this.GetPipeline(pipelineId);
			if (pipeline == null)
			{
				throw new ArgumentException(string.Format("Pipeline {0} was not found.", pipelineId), "pipelineId");
			}

			pipeline.MappingConfiguration = Encoding.UTF8.GetString(data);

			this.UpdatePipeline(pipeline);
		}
	}
}
