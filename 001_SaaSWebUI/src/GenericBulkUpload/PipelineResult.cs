using System;
using System.Linq;

namespace SaaS.WebUI.GenericBulkUpload
{
	/// <summary>
	/// Container object for Pipeline History data.
	/// </summary>
	public class PipelineHistoryResult
	{
		#region Fields
		/// <summary>
		/// Indicates RecId of object.
		/// </summary>
		public string RecId;
		/// <summary>
		/// Name of pipeline for Pipeline History.
		/// </summary>
		public string PipelineName;
		/// <summary>
		/// Display name of object for Pipeline History.
		/// </summary>
		public string ObjectName;
		/// <summary>
		/// Date for Pipeline History.
		/// </summary>
		public DateTime EventDate;
		/// <summary>
		/// Success for Pipeline History.
		/// </summary>
		public int Success;
		/// <summary>
		/// Error for Pipeline History.
		/// </summary>
		public int Errors;
		/// <summary>
		/// Details of Pipeline History.
		/// </summary>
		public string Details;
		/// <summary>
		/// AttachmentId of Pipeline History.
		/// </summary>
		public string AttachmentId;
		#endregion
	}

	/// <summary>
	/// Container object for Operation Schedule data.
	/// </summary>
	public class PipelineResult
	{
		#region Fields

		/// <summary>
		/// Indicates RecId of object.
		/// </summary>
		public string RecId;
		/// <summary>
		/// Name of object.
		/// </summary>
		public string Name;
		/// <summary>
		/// Location type value.
		/// </summary>
		public string LocationType;
		/// <summary>
		/// Location value.
		/// </summary>
		public string Location;
		/// <summary>
		/// TimeZone value.
		/// </summary>
		public string TimeZone;
		/// <summary>
		/// Username value.
		/// </summary>
		public string Username;
		/// <summary>
		/// Password value.
		/// </summary>
		public string Password;
		/// <summary>
		/// Status value.
		/// </summary>
		public string Status;
		/// <summary>
		/// Schedule value.
		/// </summary>
		public string ScheduleId;
		/// <summary>
		/// Workflow unique identifier.
		/// </summary>
		public string WorkflowId;
		/// <summary>
		/// Schedule type value.
		/// </summary>
		public string ScheduleType;
		/// <summary>
		/// Show schedule description from CAL.
		/// </summary>
		public string ScheduleDescription;
		/// <summary>
		/// Enable schedule value.
		/// </summary>
		public bool EnableSchedule;
		/// <summary>
		/// Schedule Settings Changed flag.
		/// </summary>
		public bool ScheduleSettingsChanged;
		/// <summary>
		/// RecId of Mapping data.
		/// </summary>
		public string MappingRecId;
		/// <summary>
		/// Name of Mapping.
		/// </summary>
		public string MappingName;
		/// <summary>
		/// Target object for Mapping.
		/// </summary>
		public string MappingTargetObject;
		/// <summary>
		/// Configuration of Mapping.
		/// </summary>
		public string MappingConfiguration;
		/// <summary>
		/// Name of configuration file.
		/// </summary>
		public string MappingConfigFilename;
		/// <summary>
		/// RecId of Data Processor.
		/// </summary>
		public string DataProcessorRecId;
		/// <summary>
		/// Name of Data Processor.
		/// </summary>
		public string DataProcessorName;
		/// <summary>
		/// Name of type of Data Processor.
		/// </summary>
		public string DataProcessorType;
		/// <summary>
		/// Name of type of transformation.
		/// </summary>
		public string DataProcessorTransformation;
		#endregion
	}

	/// <summary>
	/// Container object for Mapping data.
	/// </summary>
	public class MappingResult
	{
		#region Fields
		/// <summary>
		/// RecId field name.
		/// </summary>
		public string RecId;
		/// <summary>
		/// Pipeline unuque identifier.
		/// </summary>
		public string PipelineId;
		/// <summary>
		/// Mapping name field name.
		/// </summary>
		public string MappingName;
		/// <summary>
		/// Target name of object for mapping.
		/// </summary>
		public string MappingTargetObject;
		/// <summary>
		/// Configuration of mapping.
		/// </summary>
		public string MappingConfiguration;
		/// <summary>
		/// Name of the file with configuration of mapping.
		/// </summary>
		public string MappingConfigFilename;
		#endregion
	}

	/// <summary>
	/// Container object for DataProcessor data.
	/// </summary>
	public class DataProcessorResult
	{
		#region Fields
		/// <summary>
		/// RecId field name.
		/// </summary>
		public string RecId;
		/// <summary>
		/// Pipeline unuque identifier.
		/// </summary>
		public string PipelineId;
		/// <summary>
		/// Name of Data Processor.
		/// </summary>
		public string DataProcessorName;
		/// <summary>
		/// Name of type of Data Processor.
		/// </summary>
		public string DataProcessorType;
		/// <summary>
		/// Name of type of transformation.
		/// </summary>
		public string DataProcessorTransformation;
		#endregion
	}
}
