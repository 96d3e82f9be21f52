/*
 * Builds and runs bulk-upload pipelines and keeps their stored definitions, mappings, data
 * processors, schedules and workflows in step. A pipeline record is read from Frs_ops_gbu_pipeline
 * together with its single mapping and data processor row, turned into a GBU.Pipeline with a
 * downloader, mapping and processor, and handed to GBU.PipelineManager.RunJob. Saving a pipeline
 * writes the pipeline, mapping and data processor rows with change-log entries, and enabling a
 * schedule inserts a ScheduleEntry row and points the pipeline's workflow at it. The workflow is
 * either updated with a schedule trigger or imported from an embedded XML template. Several paths
 * read HttpContext.Current, so they must run inside a web request.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.Xml;
using System.Xml.Serialization;

using ServiceManager.Logging;
using ServiceManager.Authentication.Sso;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.AdminUI.handlers;
using SaaS.WebUI.Services;
using SaaS.WebUI.Context;
using System.Reflection;
using SaaS.WebUI.MetadataServices;

namespace SaaS.WebUI.GenericBulkUpload
{
	using DataLayer = global::DataLayer;
	using MetaDataDefinition = global::MetaDataDefinition;

	public sealed partial class GenericBulkUploadController
	{
		/// <summary>
		/// One static logger is shared by every controller instance; each call passes this
		/// instance's loggingContext so entries carry the current session.
		/// </summary>
		private static readonly LogAccess _logger = new LogAccess();

		/// <summary>
		/// Table that holds schedule rows; it is used for the schedule insert, for deletes, and as
		/// the object type of each workflow that AddWorkflow creates.
		/// </summary>
		public const string ScheduleTable = "ScheduleEntry";

		private readonly DataLayer.ISessionContext sessionContext;
		private readonly LoggingContext loggingContext;

		/// <summary>
		/// A null session context is rejected at once, because every connection, metadata lookup
		/// and logger below is built from it.
		/// </summary>
		public GenericBulkUploadController(DataLayer.ISessionContext sessionContext)
		{
			if (sessionContext == null)
			{
				throw new ArgumentNullException("sessionContext");
			}

			this.sessionContext = sessionContext;
			// The logging context is derived once here and reused for every log entry this
			// instance writes.
			this.loggingContext = LoggingContext.FromSessionContext(this.sessionContext);
		}

		/// <summary>
		/// Looks the pipeline up by id and runs it with its configured downloader; an id with no
		/// row makes GetPipeline return null, and CreatePipeline then throws ArgumentNullException.
		/// </summary>
		public void ExecutePipeline(string pipelineId)
		{
			var pipelineResult = this.GetPipeline(pipelineId);

			var pipeline = this.CreatePipeline(pipelineResult);

			this.ExecutePipeline(pipeline);
		}

		/// <summary>
		/// Same as the id overload, but the supplied bytes replace the fetch step through a
		/// BytesDownloader, which is the only way a pipeline with LocationType "Manual" can run.
		/// </summary>
		public void ExecutePipeline(string pipelineId, byte[] data)
		{
			var pipelineResult = this.GetPipeline(pipelineId);

			var pipeline = this.CreatePipeline(pipelineResult, data);

			this.ExecutePipeline(pipeline);
		}

		/// <summary>
		/// Runs the pipeline found by its name rather than its RecId, fetching the input from its
		/// configured location.
		/// </summary>
		public void ExecutePipelineByName(string pipelineName)
		{
			var pipelineResult = this.GetPipelineByName(pipelineName);

			var pipeline = this.CreatePipeline(pipelineResult);

			this.ExecutePipeline(pipeline);
		}

		/// <summary>
		/// Runs the named pipeline over the supplied bytes instead of downloading them.
		/// </summary>
		public void ExecutePipelineByName(string pipelineName, byte[] data)
		{
			var pipelineResult = this.GetPipelineByName(pipelineName);

			var pipeline = this.CreatePipeline(pipelineResult, data);

			this.ExecutePipeline(pipeline);
		}

		private void ExecutePipeline(GBU.Pipeline pipeline)
		{
			// The start message is wrapped in an Exception only because LogDebug takes one; no
			// error has occurred.
			_logger.LogDebug(SubSystemID.GBU, this.loggingContext, new Exception(string.Format("Pipeline \"{0}\" execution started.", pipeline.Name)), null, null);
			// The execution context bundles a service adapter, a PipelineController, a wrapped
			// session context and a GbuLogger tagged with the pipeline name and the requesting
			// client's host; HttpContext.Current must be set or this line throws.
			GBU.PipelineManager.RunJob(new GBU.ExecutionContext(new GBUServiceAdapter(this.sessionContext), new PipelineController(), new GenericBulkUploadSessionContext(this.sessionContext), new GbuLogger(this.sessionContext, pipeline.Name, HttpContext.Current.Request.UserHostName)), pipeline);
		}

		/// <summary>
		/// Assembles a runnable pipeline whose input is fetched by the downloader that matches the
		/// stored LocationType.
		/// </summary>
		private GBU.Pipeline CreatePipeline(PipelineResult pipelineResult)
		{
			if (pipelineResult == null)
			{
				throw new ArgumentNullException("pipelineResult", "Pipeline cannot be created.");
			}

			var pipeline = new GBU.Pipeline(pipelineResult.Name)
			{
				RecId = pipelineResult.RecId,
			};

			// A missing or unknown time-zone id makes FindSystemTimeZoneById throw
			// (ArgumentNullException for null, TimeZoneNotFoundException for an unknown id); the
			// error is logged and the pipeline keeps its default TimeZone instead of failing.
			try
			{
				pipeline.TimeZone = System.TimeZoneInfo.FindSystemTimeZoneById(pipelineResult.TimeZone);
			}
			catch (Exception ex)
			{
				_logger.LogError(SubSystemID.GBU, this.loggingContext, ex, "Cannot read pipeline TimeZone", null);
			}

			// CreatePipelineDownloader throws for the "Manual" type and returns null for any type
			// it has no case for.
			pipeline.Downloader = this.CreatePipelineDownloader(pipelineResult);

			// Each pipeline carries exactly one mapping and one data processor, matching the
			// single rows GetPipeline loads.
			pipeline.Mappings.Add(this.CreateMapping(pipelineResult));

			pipeline.DataProcessors.Add(this.CreateDataProcessor(pipelineResult));

			return pipeline;
		}

		/// <summary>
		/// Variant used when the caller already has the file contents; no download location is
		/// contacted.
		/// </summary>
		private GBU.Pipeline CreatePipeline(PipelineResult pipelineResult, byte[] data)
		{
			if (pipelineResult == null)
			{
				throw new ArgumentNullException("pipelineResult", "Pipeline cannot be created.");
			}

			var pipeline = new GBU.Pipeline(pipelineResult.Name)
			{
				RecId = pipelineResult.RecId,
			};

			try
			{
				// Unlike the other overload, an empty TimeZone is skipped here, so nothing is
				// logged for a pipeline that has no time zone stored.
				if (!string.IsNullOrEmpty(pipelineResult.TimeZone))
				{
					pipeline.TimeZone = System.TimeZoneInfo.FindSystemTimeZoneById(pipelineResult.TimeZone);
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(SubSystemID.GBU, this.loggingContext, ex, "Cannot read pipeline TimeZone", null);
			}

			// Location and credentials are still handed to the configuration, but the data comes
			// from the byte array.
			pipeline.Downloader = new GBU.Downloaders.BytesDownloader(new GBU.Downloaders.DownloadConfiguration(pipelineResult.Location, pipelineResult.Username, pipelineResult.Password), data);

			pipeline.Mappings.Add(this.CreateMapping(pipelineResult));

			pipeline.DataProcessors.Add(this.CreateDataProcessor(pipelineResult));

			return pipeline;
		}

		/// <summary>
		/// Chooses the processor class from the stored type name; Enum.Parse throws for a null or
		/// unknown name, and a parsed value without a case below leaves the result null.
		/// </summary>
		private GBU.DataProcessor CreateDataProcessor(PipelineResult pipelineResult)
		{
			GBU.DataProcessor dataProcessor = null;

			switch ((GBU.DataProcessorTypes)Enum.Parse(typeof(GBU.DataProcessorTypes), pipelineResult.DataProcessorType))
			{
				case GBU.DataProcessorTypes.XlsOledb:
					dataProcessor = new GBU.XlsOledbDataProcessor(pipelineResult.DataProcessorName);
					break;
				case GBU.DataProcessorTypes.XmlReader:
					// For XmlReader, a stored transformation selects the transforming processor;
					// an empty one selects the plain XML reader.
					if (string.IsNullOrEmpty(pipelineResult.DataProcessorTransformation))
					{
						dataProcessor = new GBU.XmlDataProcessor(pipelineResult.DataProcessorName);
					}
					else
					{
						dataProcessor = new GBU.XmlTransformProcessor(pipelineResult.DataProcessorName, pipelineResult.DataProcessorTransformation);
					}

					break;
				case GBU.DataProcessorTypes.ExcelSpreadsheet:
					dataProcessor = new GBU.ExcelSpreadsheetDataProcessor(pipelineResult.DataProcessorName);
					break;
				case GBU.DataProcessorTypes.CsvOdbc:
					// For CsvOdbc, the transformation text is passed only when present, so the
					// same class is built with one or two arguments.
					if (!string.IsNullOrEmpty(pipelineResult.DataProcessorTransformation))
					{
						dataProcessor = new GBU.CsvOdbcDataProcessor(pipelineResult.DataProcessorName, pipelineResult.DataProcessorTransformation);
					}
					else
					{
						dataProcessor = new GBU.CsvOdbcDataProcessor(pipelineResult.DataProcessorName);
					}

					break;
			}

			return dataProcessor;
		}

		/// <summary>
		/// Parses the stored mapping configuration, then names the mapping and its target business
		/// object.
		/// </summary>
		private GBU.Mapping CreateMapping(PipelineResult pipelineResult)
		{
			var mapping = GBU.Mapping.ParseOldProfile(pipelineResult.MappingConfiguration);
			mapping.Name = pipelineResult.MappingName;
			mapping.TargetObjectName = pipelineResult.MappingTargetObject;

			try
			{
				// The target object's metadata is read so that DateTime columns can be listed; for
				// example a target with fields CreatedOn (DateTime) and Name (text) yields
				// DateTimeFields = [CreatedOn].
				var businessObject = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(mapping.TargetObjectName, this.sessionContext);
				// When no metadata is found, DateTimeFields keeps whatever ParseOldProfile
				// produced.
				if (businessObject != null)
				{
					mapping.DateTimeFields = businessObject.Fields.Where(f => f.Value.DataType == MetaDataDefinition.DBDataType.DateTime)
						.Select(f => f.Value.FieldName)
						.ToList();
				}
			}
			catch (Exception ex)
			{
				// A metadata failure is logged but not rethrown, so the pipeline still runs with
				// the parsed mapping.
				_logger.LogError(SubSystemID.GBU, this.loggingContext, ex, string.Format("Cannot get DateTime fields for the object {0}", mapping.TargetObjectName), null);
			}

			return mapping;

		}

		/// <summary>
		/// Maps the stored LocationType onto one of the remote downloaders, each given the same
		/// location, user name and password.
		/// </summary>
		private GBU.Downloaders.FileDownloader CreatePipelineDownloader(PipelineResult pipelineResult)
		{
			GBU.Downloaders.FileDownloader downloader = null;

			// The "Manual" check ignores case, whereas the Enum.Parse call below matches case
			// exactly and throws for an unknown name.
			if (string.Compare(pipelineResult.LocationType, "Manual", StringComparison.InvariantCultureIgnoreCase) == 0)
			{
				throw new Exception("Invalid download configuration. Manual download types works only with \"Execute with fetch\" option.");
			}

			switch ((GBU.Downloaders.DownloaderTypes)Enum.Parse(typeof(GBU.Downloaders.DownloaderTypes), pipelineResult.LocationType))
			{
				case GBU.Downloaders.DownloaderTypes.FTP:
					downloader = new GBU.Downloaders.FtpDownloader(new GBU.Downloaders.DownloadConfiguration(pipelineResult.Location, pipelineResult.Username, pipelineResult.Password));
					break;
				case GBU.Downloaders.DownloaderTypes.Web:
					downloader = new GBU.Downloaders.WebDownloader(new GBU.Downloaders.DownloadConfiguration(pipelineResult.Location, pipelineResult.Username, pipelineResult.Password));
					break;
				case GBU.Downloaders.DownloaderTypes.Shared:
					downloader = new GBU.Downloaders.SharedFolderDownloader(new GBU.Downloaders.DownloadConfiguration(pipelineResult.Location, pipelineResult.Username, pipelineResult.Password));
					break;
			}

			return downloader;
		}

		/// <summary>
		/// Returns summary rows for listing; only RecId, Name, LocationType (trimmed), Location,
		/// Username and Status are filled, and Password and TimeZone are not read.
		/// </summary>
		public IEnumerable<PipelineResult> LoadPipelines()
		{
			using (var conn = new DataLayer.Connection(this.sessionContext))
			using (var query = new DataLayer.Query())
			{
				query.Connection = conn;
				query.AddTables("Frs_ops_gbu_pipeline");
				query.AddFields("RecId", "Name", "LocationType", "ScheduleId", "WorkflowId", "EnableSchedule", "ScheduleType", "Location", "Username", "Status");

				var pipelines = new List<PipelineResult>();
				foreach (var row in query)
				{
					var pipeline = new PipelineResult()
					{
						RecId = row.tf["RecId"].FetchString(),
						Name = row.tf["Name"].FetchString(),
						LocationType = row.tf["LocationType"].FetchString().Trim(),
						Location = row.tf["Location"].FetchString(),
						Username = row.tf["Username"].FetchString(),
						Status = row.tf["Status"].FetchString()
					};

					pipelines.Add(pipeline);
				}

				// The rows are gathered into a list before returning so that the connection and
				// query can be disposed here.
				return pipelines;
			}
		}

		/// <summary>
		/// Loads one pipeline matching the filter and attaches its mapping, data processor and
		/// schedule description.
		/// </summary>
		private PipelineResult GetPipeline(System.Linq.Expressions.Expression<Func<DataLayer.Record, bool>> where)
		{
			using (var conn = new DataLayer.Connection(this.sessionContext))
			using (var query = new DataLayer.Query())
			{
				query.Connection = conn;
				query.AddTables("Frs_ops_gbu_pipeline");
				query.AddFields("RecId", "Name", "LocationType", "TimeZone", "ScheduleId", "WorkflowId", "EnableSchedule", "ScheduleType", "Location", "Username", "Status", "Password");

				query.AddWhere(where);

				var pipelines = new List<PipelineResult>();
				foreach (var row in query)
				{
					var pipeline = new PipelineResult()
					{
						RecId = row.tf["RecId"].FetchString(),
						Name = row.tf["Name"].FetchString(),
						ScheduleId = row.tf["ScheduleId"].FetchString(),
						WorkflowId = row.tf["WorkflowId"].FetchString(),
						EnableSchedule = !row.tf["EnableSchedule"].IsNull() && row.tf["EnableSchedule"].FetchBool().Value,
						ScheduleType = row.tf["ScheduleType"].FetchString(),
						LocationType = row.tf["LocationType"].FetchString(),
						Password = row.tf["Password"].FetchString(),
						Location = row.tf["Location"].FetchString(),
						TimeZone = row.tf["TimeZone"].FetchString(),
						Username = row.tf["Username"].FetchString(),
						Status = row.tf["Status"].FetchString()
					};

					pipelines.Add(pipeline);
				}

				// SingleOrDefault returns null for no match and throws InvalidOperationException
				// if the filter matches more than one pipeline.
				var pipelineResult = pipelines.SingleOrDefault();
				if (pipelineResult == null)
				{
					return null;
				}

				// Only one mapping per pipeline is expected; a second mapping row makes
				// SingleOrDefault throw, and none leaves the mapping fields unset.
				var mapping = this.LoadMappings(pipelineResult.RecId).SingleOrDefault();
				if (mapping != null)
				{
					pipelineResult.MappingRecId = mapping.RecId;
					pipelineResult.MappingName = mapping.MappingName;
					pipelineResult.MappingConfiguration = mapping.MappingConfiguration;
					pipelineResult.MappingConfigFilename = mapping.MappingConfigFilename;
					pipelineResult.MappingTargetObject = mapping.MappingTargetObject;
				}

				// The same single-row rule applies to data processors; with none,
				// DataProcessorType stays unset and CreateDataProcessor's Enum.Parse later throws.
				var dataProcessor = this.LoadDataProcessors(pipelineResult.RecId).SingleOrDefault();
				if (dataProcessor != null)
				{
					pipelineResult.DataProcessorRecId = dataProcessor.RecId;
					pipelineResult.DataProcessorName = dataProcessor.DataProcessorName;
					pipelineResult.DataProcessorType = dataProcessor.DataProcessorType;
					pipelineResult.DataProcessorTransformation = dataProcessor.DataProcessorTransformation;
				}

				if (!string.IsNullOrEmpty(pipelineResult.ScheduleId))
				{
					// The schedule text is read over the same open connection as the pipeline
					// query.
					pipelineResult.ScheduleDescription = this.GetScheduleDescription(pipelineResult.ScheduleId, conn);
				}

				return pipelineResult;
			}
		}

		/// <summary>
		/// Validates first, then inserts or updates the pipeline and its schedule inside one
		/// transaction that is committed at the end.
		/// </summary>
		public PipelineResult SavePipeline(PipelineResult pipeline, bool scheduleSettingsChanged)
		{
			this.Validate(pipeline);

			using (var connection = new DataLayer.Connection(this.sessionContext))
			{
				var transaction = connection.StartTransaction();

				// An empty RecId marks a new pipeline; AddPipeline assigns the RecId, so the
				// schedule can only be added after it.
				if (string.IsNullOrEmpty(pipeline.RecId))
				{
					this.AddPipeline(pipeline, connection);

					if (pipeline.EnableSchedule)
					{
						this.AddSchedule(pipeline, connection);
					}
				}
				else
				{
					// For an existing pipeline the schedule is touched only when the caller
					// reports a change: enabling re-creates it and disabling removes it.
					if (scheduleSettingsChanged)
					{
						if (pipeline.EnableSchedule)
						{
							this.AddSchedule(pipeline, connection);
						}
						else
						{
							this.RemoveSchedule(pipeline, connection, true);
						}
					}

					// The pipeline row is written after the schedule step so that it stores the
					// ScheduleId that step may have changed.
					this.UpdatePipeline(pipeline, connection);
				}

				transaction.Commit();

				return pipeline;
			}
		}

		/// <summary>
		/// Standalone entry that sets the change-log transaction id on the session before adding
		/// the schedule, then returns the new schedule id.
		/// </summary>
		public string AddSchedule(PipelineResult pipeline)
		{
			using (var connection = new DataLayer.Connection(this.sessionContext))
			{
				DataLayer.ChangeLogger.SetTxIdInSessionContext(this.sessionContext as DataLayer.ISessionContextEx);
				this.AddSchedule(pipeline, connection);

				return pipeline.ScheduleId;
			}
		}

		/// <summary>
		/// Replaces any existing schedule with a new one, links it to the pipeline and its
		/// workflow, and then installs the schedule trigger in that workflow.
		/// </summary>
		public void AddSchedule(PipelineResult pipeline, DataLayer.IConnection connection)
		{
			string id = string.Empty;
			using (var transaction = connection.StartTransaction())
			{
				// An existing schedule is removed before the new row is inserted, so a pipeline
				// never points at two schedules.
				if (!string.IsNullOrEmpty(pipeline.ScheduleId))
				{
					this.RemoveSchedule(pipeline, connection, false);
				}

				id = DataLayer.ODB.NewGuid(connection.ApplicationID);
				// The insert's columns depend on ScheduleType; see GetScheduleInsertFromType.
				var cmd = this.GetScheduleInsertFromType(id, pipeline.ScheduleType, pipeline.Name, connection);
				cmd.Execute();

				// A workflow is created only when the pipeline has none yet, because the trigger
				// step below needs one to attach to.
				if (string.IsNullOrEmpty(pipeline.WorkflowId))
				{
					pipeline.WorkflowId = this.AddWorkflow(pipeline.Name);
				}

				// The new schedule id is stored on the object and written to the pipeline row
				// before the commit.
				pipeline.ScheduleId = id;
				this.UpdatePipeline(pipeline, connection);

				transaction.Commit();
			}

			if (!string.IsNullOrEmpty(id))
			{
				((DataLayer.ISessionContextEx)this.sessionContext).SetAdditionalData(DataLayer.ChangeLogger.ToPublish, false, true);
				// The workflow definition is written after the commit, while the session's
				// ToPublish flag is turned off, and the flag is turned back on afterwards.
				this.AddWorkflowDefinition(pipeline, id, connection);
				((DataLayer.ISessionContextEx)this.sessionContext).SetAdditionalData(DataLayer.ChangeLogger.ToPublish, true, true);
			}
		}

		/// <summary>
		/// Produces the trigger block for the workflow, with the schedule id placed in the
		/// scheduleentryid parameter of the schedule block.
		/// </summary>
		private static string GetScheduleTrigger(string scheduleId)
		{
			return string.Format(@"<?xml version='1.0' encoding='utf-16le' ?><BPETrigger xmlns='http://bridera.com/saas/workflow/Bpe_workflow.xsd'><id>D9230023DE02432D80F982ED6E88B587</id><type>trigger</type><title/><layout><x>0</x><y>0</y></layout><blockProperties><property><name>scheduleblock</name><groups><group><param><value>{0}</value><name>scheduleentryid</name></param></group></groups></property></blockProperties><exits/></BPETrigger>", scheduleId);
		}

		/// <summary>
		/// Creates the GBU API key only when the lookup returns an empty key, so repeated pipeline
		/// saves do not add duplicates.
		/// </summary>
		private void EnsureGBUKey(DataLayer.IConnection connection)
		{
			if (string.IsNullOrEmpty(this.GetGBUApiKey(connection)))
			{
				this.InsertGBUApiKey(connection);
			}
		}

		/// <summary>
		/// Inserts the GBU key group if it is absent, then one activated key row tagged "GBU" bound
		/// to a fixed user id and role id.
		/// </summary>
		private void InsertGBUApiKey(DataLayer.IConnection connection)
		{
			if (!this.GBUGroupExists(connection))
			{
				using (var insert = new DataLayer.Insert("Frs_data_api_key_group"))
				{
					insert.Connection = connection;
					insert.SetValue("Description", "GBU Api key group");
					insert.SetValue("Name", "GBU");
					insert.Execute();
				}
			}
			using (var insert = new DataLayer.Insert("Frs_data_api_key"))
			{
				insert.Connection = connection;
				insert.SetValue("RecId", DataLayer.ODB.NewGuid(connection.ApplicationID));
				insert.SetValue("Description", "GBU Api key");
				insert.SetValue("UserRecId", "FB884D18F7B746A0992880F2DFFE749C");
				insert.SetValue("RoleRecId", "438f9f40f8bb4515b4ae2fcb112029d5");
				insert.SetValue("InternalCodeTag", "GBU");
				insert.SetValue("GroupName", "GBU");
				insert.SetValue("Activated", true);
				insert.Execute();
			}
		}

		/// <summary>
		/// Opens a connection on the given session, which may differ from this controller's, and
		/// reads the GBU key through it.
		/// </summary>
		public string GetGBUApiKey(DataLayer.ISessionContext sessionContext)
		{
			using (var connection = new DataLayer.Connection(sessionContext))
			{
				return this.GetGBUApiKey(connection);
			}
		}

		/// <summary>
		/// If the pipeline's workflow already has a definition, only its trigger is replaced;
		/// otherwise a full definition is imported from the embedded template.
		/// </summary>
		private void AddWorkflowDefinition(PipelineResult pipeline, string scheduleId, DataLayer.IConnection pipelineConnection)
		{
			using (var defconnection = new DataLayer.Connection(this.sessionContext))
			{
				// A non-empty list of definition ids means the workflow already has a definition,
				// and the first id is the one updated.
				var BpeWorkflowType = WorkflowController.getWorkFlowDefinitionIds(pipeline.WorkflowId, this.sessionContext, defconnection);
				if (BpeWorkflowType.Count > 0)
				{
					var workflowDefinition = WorkflowController.getWorkflowDefinition(BpeWorkflowType[0], pipeline.WorkflowId, this.sessionContext, defconnection);
					// Writes a new version that keeps the existing id, details and exception
					// handling but uses the schedule trigger built from scheduleId.
					var updatedWorkflowVersionRecId = WorkflowController.updateWorkflowVersion(workflowDefinition.strId,
					                                                                           workflowDefinition.strDetails,
					                                                                           GetScheduleTrigger(scheduleId),
					                                                                           string.Empty,
					                                                                           workflowDefinition.exceptionHandling,
					                                                                           this.sessionContext,
					                                                                           defconnection,
					                                                                           false);
					// The new version is read back so that its last-modified time can be passed to
					// the next updateWorkflowVersion call.
					workflowDefinition = WorkflowController.getWorkflowDefinition(updatedWorkflowVersionRecId, pipeline.WorkflowId, this.sessionContext, defconnection);
					WorkflowController.updateWorkflowVersion(updatedWorkflowVersionRecId, pipeline.WorkflowId, true, true, workflowDefinition.lastModifiedDateTime, this.sessionContext, defconnection);
					// Returning here skips the template import, so an existing definition is never
					// imported a second time.
					return;
				}
			}

			// The template is an embedded resource looked up by its full manifest name; a missing
			// resource stops the process with an exception.
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SaaS.WebUI.src.GenericBulkUpload.GBUWorkflowTemplate.xml")))
			{
				if (stream == null)
				{
					throw new Exception("Gbu workflow template resource was not found.");
				}

				// The service address is built from the client's request URL, so this path also
				// needs HttpContext.Current.
				Uri clientRequestURL = UrlResolver.GetClientRequestUrl((ContextConverter.Convert(HttpContext.Current).Request));
				using (var reader = new StreamReader(stream))
				{
					// The template placeholders are filled with the pipeline id, schedule id, GBU
					// key and service URL; the URL is the request's scheme, host and port, then
					// the application path, then the GBU service path with "?wsdl".
					var xmlWorkflow = reader.ReadToEnd()
						.Replace("{pipelineId}", pipeline.RecId)
						.Replace("{scheduleId}", scheduleId)
						.Replace("{key}", this.GetGBUApiKey(pipelineConnection))
						.Replace("{gbuServiceUrl}", string.Format("{0}{1}{2}",
						clientRequestURL.GetLeftPart(System.UriPartial.Authority),
						HttpContext.Current.Request.ApplicationPath,
						"AdminUI/services/GenericBulkUpload.asmx?wsdl"));

					// The filled-in XML is deserialized into WorkflowVersionInformation, which
					// importWorkflow takes as input.
					var serializer = new XmlSerializer(typeof(WorkflowVersionInformation));

					using (TextReader textReader = new StringReader(xmlWorkflow))
					using (var xmlReader = new XmlTextReader(textReader))
					{
						WorkflowVersionInformation wfInfo = (WorkflowVersionInformation)serializer.Deserialize(xmlReader);
						using (var connection = new DataLayer.Connection(this.sessionContext))
						{
							// Importing creates a workflow version under the pipeline's workflow
							// id, and that version is then updated in the same way as the
							// existing-definition path.
							string updatedWorkflowVersionRecId = WorkflowController.importWorkflow(wfInfo, pipeline.WorkflowId, this.sessionContext, connection, "");
							var workflowDefinition = WorkflowController.getWorkflowDefinition(updatedWorkflowVersionRecId, pipeline.WorkflowId, this.sessionContext, connection);
							WorkflowController.updateWorkflowVersion(updatedWorkflowVersionRecId, pipeline.WorkflowId, true, true, workflowDefinition.lastModifiedDateTime, this.sessionContext, connection);
						}
					}
				}
			}
		}

		/// <summary>
		/// Public overload that opens its own connection for a single schedule description lookup.
		/// </summary>
		public string GetScheduleDescription(string scheduleId)
		{
			using (var connection = new DataLayer.Connection(this.sessionContext))
			{
				return this.GetScheduleDescription(scheduleId, connection);
			}
		}

		/// <summary>
		/// Builds, but does not execute, the ScheduleEntry insert with defaults for each type: for
		/// example "Weekly" gives a WeeklySchedule row with Saturday set.
		/// </summary>
		private DataLayer.Insert GetScheduleInsertFromType(string recId, string scheduleType, string pipelineName, DataLayer.IConnection connection)
		{
			DataLayer.Insert insert = new DataLayer.Insert(GenericBulkUploadController.ScheduleTable) { Connection = connection };

			// A ScheduleType other than the four names listed sets no type-specific columns and no
			// ScheduleEntryType.
			switch (scheduleType)
			{
				case "Daily":
					insert.SetValue("ScheduleEntryType", "DailySchedule");
					insert.SetValue("AllDayEvent", 0);
					break;
				case "Weekly":
					insert.SetValue("ScheduleEntryType", "WeeklySchedule");
					insert.SetValue("Saturday", 1);
					break;
				case "Monthly":
					insert.SetValue("ScheduleEntryType", "MonthlySchedule");
					insert.SetValue("DayNumber", 1);
					insert.SetValue("WeekNumber", 1);
					insert.SetValue("WeekDay", 7);
					insert.SetValue("UseMethod1", 1);
					insert.SetValue("UseMethod2", 0);
					insert.SetValue("WeekDayDisplay", "Saturday");
					insert.SetValue("WeekNumberDisplay", "Last");
					break;
				// The yearly defaults set week, weekday and month columns, shown as "First",
				// "Saturday" and "January", but set no DayNumber.
				case "Yearly":
					insert.SetValue("WeekNumber", 1);
					insert.SetValue("MonthNumber", 1);
					insert.SetValue("MonthNumberDisplay", "January");
					insert.SetValue("WeekDay", 7);
					insert.SetValue("ScheduleEntryType", "YearlySchedule");
					insert.SetValue("WeekDayDisplay", "Saturday");
					insert.SetValue("WeekNumberDisplay", "First");
					break;
			}

			// These columns are common to every schedule type and are set after the type-specific
			// ones.
			insert.SetValue("RecId", recId);
			insert.SetValue("Name", FormatScheduleNameFromPipelineName(pipelineName));
			// StartTime is a fixed midnight value.
			insert.SetValue("StartTime", new DateTime(2000, 1, 1, 0, 0, 0));

			// One day is added for the starting date of a schedule task.
			insert.SetValue("StartDate", DateTime.UtcNow.AddDays(1));

			// Every schedule created here has no end date and recurs every one period of its type.
			insert.SetValue("NoEndDate", 1);
			insert.SetValue("RecurEvery", 1);
			insert.SetValue("CreatedDateTime", DateTime.UtcNow);
			insert.SetValue("LastModDateTime", DateTime.UtcNow);

			return insert;
		}

		/// <summary>
		/// For example the pipeline "Orders" gives the schedule name "Orders pipeline schedule".
		/// </summary>
		private static string FormatScheduleNameFromPipelineName(string pipelineName)
		{
			return string.Format("{0} pipeline schedule", pipelineName);
		}

		/// <summary>
		/// Test-downloads the pipeline's location into a temporary file and returns "Ok" on
		/// success; any failure is rethrown as one exception.
		/// </summary>
		public string ValidateLocation(PipelineResult pipeline)
		{
			// GetTempFileName creates the file as well as the name, so the finally block always
			// has a file to delete.
			string fileName = Path.GetTempFileName();
			try
			{
				// The same downloader rules as a scheduled run apply, so a "Manual" location is
				// reported as invalid.
				var downloader = this.CreatePipelineDownloader(pipeline);
				downloader.Download(fileName);

				if (!File.Exists(fileName))
				{
					throw new Exception("Location is invalid.");
				}

				return "Ok";
			}
			catch (Exception e)
			{
				// The inner exception's message is appended so that the user sees the underlying
				// download error next to the outer one.
				var exceptionMessage = e.Message;
				if (e.InnerException != null)
				{
					exceptionMessage += " " + e.InnerException.Message;
				}

				throw new Exception("Location is invalid. " + exceptionMessage);
			}
			finally
			{
				// Delete downloaded file.
				if (File.Exists(fileName))
					File.Delete(fileName);
			}
		}

		/// <summary>
		/// Collects every missing required field before throwing, so the user sees all problems at
		/// once; for example an empty name and mapping name give a two-line message.
		/// </summary>
		private void Validate(PipelineResult pipeline)
		{
			var exceptionMessage = new StringBuilder();
			if (string.IsNullOrEmpty(pipeline.Name))
			{
				exceptionMessage.AppendLine("Pipeline name is required.");
			}

			if (string.IsNullOrEmpty(pipeline.DataProcessorName))
			{
				exceptionMessage.AppendLine("Data processor name is required.");
			}

			if (string.IsNullOrEmpty(pipeline.MappingName))
			{
				exceptionMessage.AppendLine("Mapping name is required.");
			}

			if (exceptionMessage.Length > 0)
			{
				throw new ApplicationException(exceptionMessage.ToString());
			}
		}

		/// <summary>
		/// Standalone entry that sets the change-log transaction id on the session before inserting
		/// on a new connection.
		/// </summary>
		public void AddPipeline(PipelineResult pipeline)
		{
			DataLayer.ChangeLogger.SetTxIdInSessionContext(this.sessionContext as DataLayer.ISessionContextEx);
			using (var connection = new DataLayer.Connection(this.sessionContext))
			{
				this.AddPipeline(pipeline, connection);
			}
		}

		/// <summary>
		/// Inserts a new pipeline with its mapping and data processor rows and writes one
		/// change-log batch for all three records.
		/// </summary>
		public void AddPipeline(PipelineResult pipeline, DataLayer.IConnection connection)
		{
			var transaction = connection.StartTransaction();

			// The GBU API key is ensured up front because the workflow template's {key}
			// placeholder is later filled from it.
			this.EnsureGBUKey(connection);
			
			// The RecId is generated here and stored on the caller's object, which the mapping and
			// data processor rows then reference as PipelineId.
			pipeline.RecId = DataLayer.ODB.NewGuid(connection.ApplicationID);
			using (var insert = new DataLayer.Insert("Frs_ops_gbu_pipeline"))
			{

				// A workflow is always created for a new pipeline, and AddWorkflow opens its own
				// connection to do so.
				pipeline.WorkflowId = this.AddWorkflow(pipeline.Name);
				insert.Connection = connection;
				insert.SetValue("RecId", pipeline.RecId);
				insert.SetValue("Name", pipeline.Name);
				insert.SetValue("LocationType", pipeline.LocationType);
				insert.SetValue("Location", pipeline.Location);
				insert.SetValue("TimeZone", pipeline.TimeZone);
				insert.SetValue("Username", pipeline.Username);
				insert.SetValue("Password", pipeline.Password);

				insert.SetValue("WorkflowId", pipeline.WorkflowId);
				insert.SetValue("ScheduleId", pipeline.ScheduleId);
				insert.SetValue("EnableSchedule", pipeline.EnableSchedule);
				insert.SetValue("ScheduleType", pipeline.ScheduleType);

				// Any result other than exactly one inserted row throws below, and the transaction
				// is not committed.
				var rowsAffected = insert.Execute();
				if (rowsAffected == 1)
				{
					var sessionContext = this.sessionContext as DataLayer.ISessionContextEx;
					var changeLogStates = new Dictionary<string, DataLayer.ChangeLogState>();
					var dataAccess = new DataLayer.DataAccess();
					// The pipeline's change-log state is captured right after the insert, so
					// NewXml holds the row as stored.
					var changeLogState = ChangeLogHelper.IsChangeLogRequired(sessionContext, "insert", pipeline.RecId,
						"Frs_ops_gbu_pipeline#", false);
						changeLogStates.Add(pipeline.RecId, changeLogState);
					if (changeLogState.ToLog)
					{
						changeLogState.NewXml = dataAccess.Get(connection, changeLogState.Bo, changeLogState.ObjectId);
					}
					// The new MappingResult has no RecId, so SaveMapping always takes the add
					// path, and the generated id is copied back onto the pipeline.
					var mapping = new MappingResult()
					{
						PipelineId = pipeline.RecId,
						MappingName = pipeline.MappingName,
						MappingConfiguration = pipeline.MappingConfiguration,
						MappingConfigFilename = pipeline.MappingConfigFilename,
						MappingTargetObject = pipeline.MappingTargetObject
					};
					this.SaveMapping(connection, mapping);
					pipeline.MappingRecId = mapping.RecId;

					// The change-log states are keyed by object id, so the pipeline, mapping and
					// data processor each get their own entry.
					var mappingState = ChangeLogHelper.IsChangeLogRequired(sessionContext, "insert", mapping.RecId,
						"Frs_ops_gbu_mapping#", false);
					changeLogStates.Add(mappingState.ObjectId, mappingState);
					if (mappingState.ToLog)
					{
						mappingState.NewXml = dataAccess.Get(connection, mappingState.Bo, mappingState.ObjectId);
					}

					var dataProcessor = new DataProcessorResult()
					{
						PipelineId = pipeline.RecId,
						DataProcessorName = pipeline.DataProcessorName,
						DataProcessorType = pipeline.DataProcessorType,
						DataProcessorTransformation = pipeline.DataProcessorTransformation
					};

					this.SaveDataProcessor(connection, dataProcessor);
					pipeline.DataProcessorRecId = dataProcessor.RecId;

					var dataProcessorState = ChangeLogHelper.IsChangeLogRequired(sessionContext, "insert",
						dataProcessor.RecId, "Frs_ops_gbu_dataprocessor#", false);
					changeLogStates.Add(dataProcessorState.ObjectId, dataProcessorState);
					if (dataProcessorState.ToLog)
					{
						dataProcessorState.NewXml = dataAccess.Get(connection, dataProcessorState.Bo, dataProcessorState.ObjectId);
					}

					// All collected states are logged in one call after the three rows exist.
					DataLayer.ChangeLogger.LogChangeLog(sessionContext, connection, changeLogStates);
				}
				else
				{
					throw new ApplicationException("Failed to add '" + pipeline.Name + "'.");
				}
			}

			transaction.Commit();
		}

		/// <summary>
		/// Standalone entry that sets the change-log transaction id on the session before updating
		/// on a new connection.
		/// </summary>
		public void UpdatePipeline(PipelineResult pipeline)
		{
			DataLayer.ChangeLogger.SetTxIdInSessionContext(this.sessionContext as DataLayer.ISessionContextEx);
			using (var connection = new DataLayer.Connection(this.sessionContext))
			{
				this.UpdatePipeline(pipeline, connection);
			}
		}

		/// <summary>
		/// Does nothing if no pipeline has this id; otherwise it deletes the schedule row, then the
		/// pipeline row, inside one transaction.
		/// </summary>
		public void DeletePipeline(string recId)
		{
			using (var connection = new DataLayer.Connection(this.sessionContext))
			{
				var pipeline = this.GetPipeline(recId);

				if (null != pipeline)
				{
					var transaction = connection.StartTransaction();
					if (!string.IsNullOrEmpty(pipeline.ScheduleId))
					{
						this.DeleteRecord(pipeline.ScheduleId, GenericBulkUploadController.ScheduleTable, connection);
					}
					var sessionContext = this.sessionContext as DataLayer.ISessionContextEx;
					var dataAccess = new DataLayer.DataAccess();
					var changeLogState = ChangeLogHelper.IsChangeLogRequired(sessionContext, "delete", pipeline.RecId,
						"Frs_ops_gbu_pipeline#", false);
					// The old XML is read before the delete, because the row cannot be read
					// afterwards.
					if (changeLogState.ToLog)
					{
						changeLogState.OldXml = dataAccess.Get(connection, changeLogState.Bo, changeLogState.ObjectId);
					}
					this.DeleteRecord(recId, "Frs_ops_gbu_pipeline", connection);
					DataLayer.ChangeLogger.LogChangeLog(sessionContext, connection, changeLogState);
					transaction.Commit();
				}
			}
		}

		/// <summary>
		/// The generated RecId is written onto the passed mapping so that callers such as
		/// AddPipeline can read it after the insert.
		/// </summary>
		public void AddMapping(DataLayer.IConnection connection, MappingResult mapping)
		{
			using (var insert = new DataLayer.Insert("Frs_ops_gbu_mapping"))
			{
				mapping.RecId = DataLayer.ODB.NewGuid(connection.ApplicationID);
				insert.Connection = connection;
				insert.SetValue("RecId", mapping.RecId);
				insert.SetValue("PipelineId", mapping.PipelineId);
				insert.SetValue("Name", mapping.MappingName);
				insert.SetValue("TargetObject", mapping.MappingTargetObject);
				insert.SetValue("Configuration", mapping.MappingConfiguration);
				insert.SetValue("ConfigFilename", mapping.MappingConfigFilename);

				var rowsAffected = insert.Execute();
				if (rowsAffected != 1)
				{
					throw new ApplicationException("Failed to add '" + mapping.MappingName + "'.");
				}
			}
		}

		/// <summary>
		/// An empty RecId means insert; any other value updates the existing row.
		/// </summary>
		public void SaveMapping(DataLayer.IConnection connection, MappingResult mapping)
		{
			if (string.IsNullOrEmpty(mapping.RecId))
			{
				this.AddMapping(connection, mapping);
			}
			else
			{
				this.UpdateMapping(connection, mapping);
			}
		}

		public void DeleteMapping(string recId)
		{
			this.DeleteRecord(recId, "Frs_ops_gbu_mapping");
		}

		/// <summary>
		/// As with mappings, the new RecId is stored on the passed object before the insert runs.
		/// </summary>
		public void AddDataProcessor(DataLayer.IConnection connection, DataProcessorResult dataProcessor)
		{
			using (var insert = new DataLayer.Insert("Frs_ops_gbu_dataprocessor"))
			{
				dataProcessor.RecId = DataLayer.ODB.NewGuid(connection.ApplicationID);
				insert.Connection = connection;
				insert.SetValue("RecId", dataProcessor.RecId);
				insert.SetValue("PipelineId", dataProcessor.PipelineId);
				insert.SetValue("Name", dataProcessor.DataProcessorName);
				insert.SetValue("Type", dataProcessor.DataProcessorType);
				insert.SetValue("Configuration", dataProcessor.DataProcessorTransformation);

				var rowsAffected = insert.Execute();
				if (rowsAffected != 1)
				{
					throw new ApplicationException("Failed to add '" + dataProcessor.DataProcessorName + "'.");
				}
			}
		}

		/// <summary>
		/// An empty RecId means insert; any other value updates the existing row.
		/// </summary>
		public void SaveDataProcessor(DataLayer.IConnection connection, DataProcessorResult dataProcessor)
		{
			if (string.IsNullOrEmpty(dataProcessor.RecId))
			{
				this.AddDataProcessor(connection, dataProcessor);
			}
			else
			{
				this.UpdateDataProcessor(connection, dataProcessor);
			}
		}

		/// <summary>
		/// Lists business objects as [displayName, id] pairs sorted by display name, leaving out
		/// validation-only objects; it builds its session from HttpContext.Current.
		/// </summary>
		public IEnumerable<string[]> GetBusinessObjects()
		{
			return AppDesignCtrl.GetBriefBusinessObjects(new SessionContext(ContextConverter.Convert(HttpContext.Current)))
				.Where(bo => bo.pureValidationObject == false)
				.OrderBy(bo => bo.displayName)
				.Select(bo => new string[] { bo.displayName, bo.id })
				.ToList();
		}

		/// <summary>
		/// Returns [Id, DisplayName] pairs in system order; Id is the value CreatePipeline passes
		/// to FindSystemTimeZoneById.
		/// </summary>
		public IEnumerable<string[]> GetTimeZones()
		{
			List<string[]> result = new List<string[]>();
			TimeZoneInfo.GetSystemTimeZones().ToList().ForEach(tz =>
			{
				result.Add(new string[] { tz.Id, tz.DisplayName });
			});
			return result;
		}

		/// <summary>
		/// Convenience overload that deletes on a short-lived connection of its own.
		/// </summary>
		private void DeleteRecord(string recId, string tableName)
		{
			using (var connection = new DataLayer.Connection(this.sessionContext))
			{
				this.DeleteRecord(recId, tableName, connection);
			}
		}

		/// <summary>
		/// Adds the schedule and writes the pipeline row inside one outer transaction on a single
		/// connection, returning the updated pipeline.
		/// </summary>
		internal PipelineResult AddScheduleAndUpdatePipeline(PipelineResult pipeline)
		{
			using (var connection = new DataLayer.Connection(this.sessionContext))
			{
				DataLayer.ChangeLogger.SetTxIdInSessionContext(this.sessionContext as DataLayer.ISessionContextEx);
				var transaction = connection.StartTransaction();
				this.AddSchedule(pipeline, connection);
				this.UpdatePipeline(pipeline, connection);
				transaction.Commit();
				return pipeline;
			}
		}

		/// <summary>
		/// Creates a "GBU Import" workflow type and returns its type RecId, adding a suffix when
		/// the name is already taken.
		/// </summary>
		private string AddWorkflow(string workflowName)
		{
			using (var connection = new DataLayer.Connection(this.sessionContext))
			{
				int workflowRevision = WorkflowController.getWorkflowNameRevision(workflowName, this.sessionContext, connection);
				// For example "Orders" with a reported revision of 2 becomes "Orders (3)"; with
				// revision 0 the name is kept as is.
				if (workflowRevision > 0)
				{
					workflowName = string.Format("{0} ({1})", workflowName, workflowRevision + 1);
				}

				return WorkflowController.createWorkflowType(workflowName, workflowName, "GBU Import", GenericBulkUploadController.ScheduleTable, false, this.sessionContext, connection, "").strTypeRecId;
			}
		}
	}
}
