/*
 * Routes script-driven external data requests to either an in-process script interpreter or a
 * remote script service. The requests are: fetch records, fetch picklist values, and run a
 * synchronization. SetupScriptProvider makes the choice by assigning the four ScriptUtility
 * delegates. The remote wrappers turn dictionaries into XML with ToXml and rebuild a DataTable
 * from the XML string they get back. The local path loads the script job and business object
 * metadata, builds a context dictionary for SynchronizationScriptInterpreter, and runs the script
 * over a DataLayer connection. SynchronizeDataAsync runs the local synchronous path in the
 * background and waits a limited time, sharing a wait handle with the worker through a two-party
 * reference count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ActionShared.IntegrationService;
using SaaS.WebUI.AppServerScriptService;
using DataLayer;
using DataLayer.Scripts;
using HEAT.ServiceHelpers.Script;
using JsonReadWrite;
using ScriptActionAPI.Web;
using ScriptActionInterpreter;
using ScriptActionInterpreter.HeatWebScript;
using ScriptActionInterpreter.Security;
using SaaS.Shared;
using ServiceManager.Logging;
using System.Web;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Threading;

namespace SaaS.WebUI.ServiceAPI
{
    public static class ScriptHost
    {
        #region IntegrationService

        /// <summary>
        /// Thin wrappers over IntegrationServiceClient that pass the session key and application ID
        /// with each call; they check nothing locally and let client exceptions propagate.
        /// </summary>
        public static class IntegrationService
        {
            public static DataTable GetExternalData(ISessionContext sessionContext, string locale, string scriptId, string masterObjectName, IDictionary<string, object> masterObject, IDictionary<string, object> args)
            {
                // Both dictionaries travel as XML strings; a null dictionary becomes a null
                // argument rather than an empty document.
                var idList = new IntegrationServiceClient().GetExternalData(sessionContext.SessionKey(), sessionContext.ApplicationID(), locale, scriptId, masterObjectName, ScriptHost.ToXml(masterObject), ScriptHost.ToXml(args));
                // A null or empty reply means no data, so callers get null instead of an empty
                // table and must check for it.
                if (string.IsNullOrEmpty(idList))
                    return null;
                DataTable table = new DataTable();
                // DataTable.ReadXml cannot infer a schema, so the reply has to carry an inline
                // schema for the table to load.
                table.ReadXml(new StringReader(idList));
                return table;
            }

            public static DataTable GetExternalPicklistData(ISessionContext sessionContext, string locale, string scriptId, string masterObjectName, IDictionary<string, object> masterObject, string validatorRef, string validatedFieldTableRef, string validatedField, IDictionary<string, object> args)
            {
                var idList = new IntegrationServiceClient().GetExternalPicklistData(sessionContext.SessionKey(), sessionContext.ApplicationID(), locale, scriptId, masterObjectName, ScriptHost.ToXml(masterObject), validatorRef, validatedFieldTableRef, validatedField, ScriptHost.ToXml(args));
                if (string.IsNullOrEmpty(idList))
                    return null;
                DataTable table = new DataTable();
                table.ReadXml(new StringReader(idList));
                return table;
            }

            public static void SynchronizeData(ISessionContext sessionContext, string scriptId, IDictionary<string, object> scriptArgs)
            {
                // Any reply is ignored; only a thrown exception tells the caller the
                // synchronization failed.
                new IntegrationServiceClient().SynchronizeData(sessionContext.SessionKey(), sessionContext.ApplicationID(), scriptId, ScriptHost.ToXml(scriptArgs));
            }

            public static void SynchronizeDataAsync(ISessionContext sessionContext, string scriptId, IDictionary<string, object> scriptArgs, int waitforSeconds)
            {
                // The wait time is forwarded as given; the 1 to 20 second clamp in the local
                // SynchronizeDataAsync does not apply here.
                new IntegrationServiceClient().SynchronizeDataAsync(sessionContext.SessionKey(), sessionContext.ApplicationID(), scriptId, ScriptHost.ToXml(scriptArgs), waitforSeconds);
            }
        }

        #endregion IntegrationService
        #region AppServerScriptService

		/// <summary>
		/// Same four operations as IntegrationService, but sent through ScriptActionHostAPI with
		/// only the session key and no application ID; SetupScriptProvider binds these when the
		/// host URL is remote.
		/// </summary>
		public static class AppServerScriptService
		{
            public static DataTable GetExternalData(ISessionContext sessionContext, string locale, string scriptId, string masterObjectName, IDictionary<string, object> masterObject, IDictionary<string, object> args)
            {
                ScriptActionHostAPI service = new ScriptActionHostAPI();
                string idList = service.GetExternalData(sessionContext.SessionKey(), locale, scriptId, masterObjectName, ScriptHost.ToXml(masterObject), ScriptHost.ToXml(args));
                // As in the other wrappers, a null or empty reply yields null rather than an empty
                // table.
                if (string.IsNullOrEmpty(idList)) return null;
                DataTable table = new DataTable();
                table.ReadXml(new StringReader(idList));
                return table;
            }
            
            public static DataTable GetExternalPicklistData(ISessionContext sessionContext, string locale, string scriptId, string masterObjectName, IDictionary<string, object> masterObject, string validatorRef, string validatedFieldTableRef, string validatedField, IDictionary<string, object> args)
            {
                ScriptActionHostAPI service = new ScriptActionHostAPI();
                // The validator and field references are passed through unchecked; the local
                // overload below is the one that validates them.
                string idList = service.GetExternalPicklistData(sessionContext.SessionKey(), locale, scriptId, masterObjectName, ScriptHost.ToXml(masterObject), validatorRef, validatedFieldTableRef, validatedField, ScriptHost.ToXml(args));
                if (string.IsNullOrEmpty(idList)) return null;
                DataTable table = new DataTable();
                table.ReadXml(new StringReader(idList));
                return table;
            }

            public static void SynchronizeData(ISessionContext sessionContext, string scriptId, IDictionary<string, object> scriptArgs)
            {
                ScriptActionHostAPI service = new ScriptActionHostAPI();
                service.SynchronizeData(sessionContext.SessionKey(), scriptId, ScriptHost.ToXml(scriptArgs));
            }

            public static void SynchronizeDataAsync(ISessionContext sessionContext, string scriptId, IDictionary<string, object> scriptArgs, int waitforSeconds)
            {
                ScriptActionHostAPI service = new ScriptActionHostAPI();
                service.SynchronizeDataAsync(sessionContext.SessionKey(), scriptId, ScriptHost.ToXml(scriptArgs), waitforSeconds);
            }

        }

        #endregion AppServerScriptService
        #region InvokeScript
		
		/// <summary>
		/// Local record fetch: loads the script job, then the business object metadata named by the
		/// job's TableRef, then runs the script through the interpreter, which builds the resulting
		/// table.
		/// </summary>
		public static DataTable GetExternalData(ISessionContext sessionContext, string locale, string scriptId, string masterObjectName, IDictionary<string, object> masterObject, IDictionary<string, object> args)
		{
			if (string.IsNullOrEmpty(scriptId))
				throw new ArgumentException(S._S("Invalid parameter: scriptId is null or empty."));

			var scriptJob = GetScriptJob(sessionContext, scriptId);
			// A missing job is reported as a bad argument, naming the id that was requested.
			if (scriptJob == null) throw new ArgumentException(S._S("Invalid parameter: script not found for given id:'{0}'.", scriptId));

			// Get ITableMetaData
            var boDefinition = DataLayer.Meta.Readonly.Get<ITableMetaData>(scriptJob.TableRef, sessionContext);
            if (boDefinition == null)
                throw new Exception(S._S("Business object definition is not found: {0}", scriptJob.TableRef));

            // The casts assume ToDictionary returns a concrete Dictionary at runtime; any other
            // IDictionary would fail here with InvalidCastException.
            var heatDictionary = ScriptSettingsHelper.ToHeatContext(sessionContext.ApplicationID(), locale, sessionContext.ServerURL(), sessionContext.LoginID(), (Dictionary<string, object>)ScriptSettingsHelper.ToDictionary(boDefinition), masterObjectName, masterObject, args);

			// The interpreter is built with a null first argument and full trust, so the script is
			// not run under a reduced trust level.
			var interpreter = new SynchronizationScriptInterpreter(null, heatDictionary, ScriptHostHelper.GetWSDLFolder(), ExecutionTrustLevel.FullTrust);

			// A job without a connection, or whose connection has no inner Connection, runs with
			// an empty set; otherwise there is one entry per WSDL service.
			WebServiceConnection[] connections = scriptJob.Connection == null || scriptJob.Connection.Connection == null ? WebServiceConnection.EmptySet : scriptJob.Connection.Connection.Wsdl.Select(r => r.Service).ToArray();
			using (var connection = new DataLayer.Connection(sessionContext))
			{
				// No validator is passed for plain record fetches; the table is complete before
				// the using block disposes the connection.
				var dataTable = interpreter.GetRecords(new ScriptExecutionContext(sessionContext, connection, new global::DataLayer.ExecuteAction(), ScriptHostHelper.GetWSDLFolder()), scriptJob.Script, connections, new Dictionary<string, string>(),
														boDefinition, null, masterObjectName, masterObject);

				return dataTable;
			}
		}

        /// <summary>
        /// Local picklist fetch: validates arguments, checks that the script, business object and
        /// validation list all refer to the same table, runs the script, and then logs a summary in
        /// the finally block.
        /// </summary>
        public static DataTable GetExternalPicklistData(ISessionContext sessionContext, string locale, string scriptId, string masterObjectName, IDictionary<string, object> masterObject, string validatorRef, string validatedFieldTableRef, string validatedField, IDictionary<string, object> args)
		{
			if (string.IsNullOrEmpty(scriptId))
				throw new ArgumentException(S._S("Invalid parameter: scriptId is null or empty."));

			if (string.IsNullOrEmpty(validatorRef))
				throw new ArgumentException(S._S("Invalid parameter: validatorRef is null or empty."));

			// A table ref is required only when a field name is given; leaving both empty is
			// allowed.
			if (string.IsNullOrEmpty(validatedFieldTableRef) && !string.IsNullOrEmpty(validatedField))
				throw new ArgumentException(S._S("Invalid parameter: validatedFieldTableRef is null or empty."));

			// Get ScriptJob
			var scriptJob = GetScriptJob(sessionContext, scriptId);
			if (scriptJob == null)
				throw new ArgumentException(S._S("Invalid parameter: script not found for given id:'{0}'.", scriptId));

			// Get ITableMetaData
            var boDefinition = DataLayer.Meta.Readonly.Get<ITableMetaData>(scriptJob.TableRef, sessionContext);
			if (boDefinition == null)
				throw new Exception(S._S("Business object definition is not found: {0}", scriptJob.TableRef));

			// The comparison ignores case, so "Incident" and "incident" count as the same table.
			if (string.Compare(boDefinition.TableRef, scriptJob.TableRef, true) != 0)
				throw new Exception(S._S("Incorrect script '{0}' is invoked for '{1}'.", scriptJob.Name, boDefinition.DesignerName));

            var validator = DataLayer.Meta.Readonly.Get<IValidationListDefinition>(validatorRef, sessionContext);
			if (validator == null)
				throw new ArgumentException(S._S("Invalid parameter: validation list not found for given id:'{0}'.", validatorRef));

			// The validation list must belong to the same table as the script, or the call fails
			// before any script runs.
			if (string.Compare(validator.TableRef, scriptJob.TableRef, true) != 0)
				throw new Exception(S._S("Incorrect script '{0}' is invoked for '{1}'.", scriptJob.Name, validator.Name));

            // Rebuilds the validator from its JSON form as a new object of the same runtime type,
            // so the later steps use that rebuilt object rather than the one from the metadata
            // lookup.
            validator = (IValidationListDefinition)JsonObject.JsonToObject(validator.GetType(), JsonObject.ObjectToJson(validator));

			// The argument order here differs from the record overload: args come before
			// masterObjectName, followed by the validator dictionary and the validated field
			// details.
			var heatDictionary = ScriptSettingsHelper.ToHeatContext(sessionContext.ApplicationID(),
																	locale,
																	sessionContext.ServerURL(),
																	sessionContext.LoginID(),
																	(Dictionary<string, object>)ScriptSettingsHelper.ToDictionary(boDefinition),
																	args,
																	masterObjectName,
																	masterObject,
																	(Dictionary<string, object>)ScriptSettingsHelper.ToDictionary(validator, masterObject, args),
																	validatedFieldTableRef,
																	validatedField);
			var interpreter = new SynchronizationScriptInterpreter(null, heatDictionary, ScriptHostHelper.GetWSDLFolder(), ExecutionTrustLevel.FullTrust);

			WebServiceConnection[] connections = scriptJob.Connection == null || scriptJob.Connection.Connection == null ? WebServiceConnection.EmptySet : scriptJob.Connection.Connection.Wsdl.Select(r => r.Service).ToArray();
			// On failure, the exception type, message and stack trace are written to the
			// interpreter console, then rethrown wrapped with the validation list's display name.
			try
			{
				DataTable dataTable;
				using (var connection = new DataLayer.Connection(sessionContext))
				{
					dataTable = interpreter.GetRecords(new ScriptExecutionContext(sessionContext, connection, new global::DataLayer.ExecuteAction(), ScriptHostHelper.GetWSDLFolder()), scriptJob.Script, connections, new Dictionary<string, string>(),
															boDefinition, validator, masterObjectName, masterObject);
				}
				return dataTable;
			}
			catch (Exception ex)
			{
				interpreter.Console.error(string.Format("{0}: {1}", ex.GetType().Name, ex.Message));
				interpreter.Console.error(ex.StackTrace);
				throw new Exception(S._S("An error occurred while trying to retrieve external data for '{0}'.", validator.DisplayName), ex);
			}
			finally
			{
				// Runs on success and on failure. The default of false keeps logging on unless the
				// constant parses as true; bool.TryParse accepts "true" in any case and sets false
				// for anything unparsable.
				bool disableScriptLevelLogging = false;

				try
				{
					using (var connection = new DataLayer.Connection(sessionContext))
					{
						GlobalConstant gc = DataLayer.GlobalConstants.getGlobalConstantByName("DisableScriptLevelLogging", connection);
						if (gc != null)
						{
							bool.TryParse(gc.Value, out disableScriptLevelLogging);
						}
					}
				}
				catch (Exception e)
				{
					// If reading the constant fails, the failure is logged and script-level
					// logging still happens, since the flag stays false.
					var logger = new LogAccess();
					logger.LogError(ErrorCode.GetExternalPicklistData.ToString(), ServiceManager.Logging.SubSystemID.WebUI, ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), "Error while getting value for GlobalConstant DisableScriptLevelLogging: " + e.Message);
				}
				
				// When enabled, a summary entry is written on every call: at DEBUG tenant level
				// through LogDebug, and at any other level through LogError with the same text.
				if (!disableScriptLevelLogging)
				{
					var logger = new LogAccess();
					if (logger.GetTenantLogLevel(sessionContext.ApplicationID(), ServiceManager.Logging.SubSystemID.WebUI) == ServiceManager.Logging.LogLevel.DEBUG)
						logger.LogDebug(ErrorCode.GetExternalPicklistData.ToString(), ServiceManager.Logging.SubSystemID.WebUI, ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), string.Format("ScriptObject:{0}, PickList:'{1}', BO:{2} Field:{3}", boDefinition.DesignerName, validator.Name, masterObjectName, validatedField));
					else
						logger.LogError(ErrorCode.GetExternalPicklistData.ToString(), ServiceManager.Logging.SubSystemID.WebUI, ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), string.Format("ScriptObject:{0}, PickList:'{1}', BO:{2} Field:{3}", boDefinition.DesignerName, validator.Name, masterObjectName, validatedField));
				}
			}
		}

		/// <summary>
		/// Runs a synchronization script in process on a fresh connection. The arguments are copied
		/// into a new Dictionary because the interpreter takes that type; null stays null.
		/// </summary>
		public static void SynchronizeData(ISessionContext sessionContext, string scriptId, IDictionary<string, object> scriptArgs)
		{
			try
			{
				using (var connection = new DataLayer.Connection(sessionContext))
					SynchronizationScriptInterpreter.ExecuteScript(new ScriptExecutionContext(sessionContext, connection, new global::DataLayer.ExecuteAction(), ScriptHostHelper.GetWSDLFolder()), scriptId, scriptArgs == null ? null : new Dictionary<string, object>(scriptArgs));
			}
			catch (Exception ex)
			{
				// The job is looked up only to name it in the error; when it cannot be found, the
				// raw scriptId is used instead.
				var scriptJob = GetScriptJob(sessionContext, scriptId);
				throw new Exception(S._S("An error occurred while trying to synchronize external data using script '{0}'.", scriptJob == null ? scriptId : scriptJob.Name), ex);
			}
		}

		public static void SynchronizeDataAsync(ISessionContext sessionContext, string scriptId, IDictionary<string, object> scriptArgs, int waitforSeconds)
		{
			// The event starts unsignalled; the worker sets it in its finally block whether the
			// script succeeded or failed.
			SynchronizeDataCall call = new SynchronizeDataCall(sessionContext, scriptId, scriptArgs, new ManualResetEvent(false));
			try { System.Web.Hosting.HostingEnvironment.QueueBackgroundWorkItem(call.Invoke); }
			catch (InvalidOperationException) { System.Threading.Tasks.Task.Run(() => call.Invoke(CancellationToken.None)); } // a host that queues no work (Mono's xsp, no ASP.NET host): run it on a task
			// Clamps the wait to between 1 and MaximumWaitForSeconds, so 0 becomes 1 second and 45
			// becomes 20 seconds; WaitOne takes milliseconds, hence the multiplication by 1000.
			if (waitforSeconds > MaximumWaitForSeconds)
				waitforSeconds = MaximumWaitForSeconds;
			else if (waitforSeconds < 1)
				waitforSeconds = 1;
			bool completed = call.CompletionNotification.WaitOne(waitforSeconds * 1000);
			// Caller and worker each give up one of the two references, and whichever finishes
			// second disposes the handle. For example, if the caller times out first, it lowers
			// the count to 1, and the worker later sets the event, lowers it to 0 and disposes it.
			if (Interlocked.Decrement(ref call.ReferenceCount) == 0)
				call.CompletionNotification.Dispose();
			if (completed)
			{
				// A worker exception is rethrown only if the script finished within the wait; it
				// keeps its message and becomes the inner exception.
				if (call.Exception != null)
					throw new Exception(call.Exception.Message, call.Exception);
			}
			else
			{
				// On timeout the script keeps running in the background; its outcome is not
				// reported, and only an info entry with the clamped wait time is logged.
				var scriptJob = GetScriptJob(sessionContext, scriptId);

				var logger = new LogAccess();
				logger.LogInfo("ScriptActionError", ServiceManager.Logging.SubSystemID.WebUI, ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), S._S("Synchronizing external data for '{0}' took more than {1} seconds.", scriptJob == null ? scriptId : scriptJob.Name, waitforSeconds));
			}
		}
		#endregion
		#region Delegates
		/// <summary>
		/// State shared between the waiting caller and the background worker. The fields are public
		/// so Interlocked can take ReferenceCount by reference.
		/// </summary>
		private sealed class SynchronizeDataCall
		{
			public SynchronizeDataCall(ISessionContext sessionContext, string scriptId, IDictionary<string, object> scriptArgs, EventWaitHandle completionNotification)
			{
				SessionContext = sessionContext;
				ScriptId = scriptId;
				ScriptArgs = scriptArgs;
				CompletionNotification = completionNotification;
			}

			public ISessionContext SessionContext;
			public string ScriptId;
			public IDictionary<string, object> ScriptArgs;
			public EventWaitHandle CompletionNotification;
			public Exception Exception;
			/// <summary>
			/// Two owners of the wait handle: the caller in SynchronizeDataAsync and the worker in
			/// Invoke.
			/// </summary>
			public int ReferenceCount = 2;

			/// <summary>
			/// Matches the Action&lt;CancellationToken&gt; shape that QueueBackgroundWorkItem
			/// expects; the token is not consulted.
			/// </summary>
			public void Invoke(System.Threading.CancellationToken cancellationToken)
			{
				try
				{
					SynchronizeData(SessionContext, ScriptId, ScriptArgs);
				}
				catch (Exception exception)
				{
					// The exception is stored instead of thrown, so the background item itself
					// never faults and the caller decides whether to rethrow it.
					Exception = exception;
				}
				finally
				{
					if (CompletionNotification != null)
					{
						// Set comes before this owner's decrement, so the handle is still
						// undisposed when it is signalled.
						CompletionNotification.Set();
						if (Interlocked.Decrement(ref ReferenceCount) == 0)
							CompletionNotification.Dispose();
					}
				}
			}
		}
		#endregion
		#region AppServer

		/// <summary>
		/// Picks the provider from the ScriptActionHostAPI URL: an empty or local-host URL binds
		/// the in-process methods of this class, and any other URL binds AppServerScriptService.
		/// Calling it again re-evaluates the choice and reassigns all four delegates.
		/// </summary>
		public static void SetupScriptProvider()
		{
            var service = new ScriptActionHostAPI();
            if (string.IsNullOrEmpty(service.Url) || IsLocalHost(service.Url))
			{
				// Method group conversions bind the local overloads declared above.
				ScriptUtility.GetExternalData = GetExternalData;
				ScriptUtility.GetExternalPicklistData = GetExternalPicklistData;
				ScriptUtility.SynchronizeData = SynchronizeData;
				ScriptUtility.SynchronizeDataAsync = SynchronizeDataAsync;
			}
			else
			{
				ScriptUtility.GetExternalData = new ScriptUtility.Delegates.GetExternalData(ScriptHost.AppServerScriptService.GetExternalData);
				ScriptUtility.GetExternalPicklistData = new ScriptUtility.Delegates.GetExternalPicklistData(ScriptHost.AppServerScriptService.GetExternalPicklistData);
				ScriptUtility.SynchronizeData = new ScriptUtility.Delegates.SynchronizeData(ScriptHost.AppServerScriptService.SynchronizeData);
				ScriptUtility.SynchronizeDataAsync = new ScriptUtility.Delegates.SynchronizeDataAsync(ScriptHost.AppServerScriptService.SynchronizeDataAsync);
			}
		}

		internal static bool IsLocalHost(string url)
		{
			try
			{
				// A string that is not an absolute URI makes this constructor throw, and the outer
				// catch then returns true, so malformed URLs also select the local provider.
				Uri uri = new Uri(url);
				if (!uri.IsAbsoluteUri || uri.IsLoopback || string.Compare(uri.Host, System.Net.Dns.GetHostName(), true) == 0)
					return true;

				try
				{
					// A DNS failure for the localhost lookup is swallowed, and the URL then counts
					// as remote.
					if (string.Compare(uri.Host, System.Net.Dns.GetHostEntry("LocalHost").HostName, true) == 0)
						return true;
				}
				catch {
				}

				return false;
			}
			catch {
			}

			return true;
		}
		#endregion
		#region Misc

		/// <summary>
		/// Returns null for an empty id without opening a connection; the connection is disposed as
		/// soon as the lookup returns.
		/// </summary>
		private static ScriptJob GetScriptJob(ISessionContext sessionContext, string scriptId)
		{
			if (string.IsNullOrEmpty(scriptId)) return null;
			using (var connection = new DataLayer.Connection(sessionContext))
				return ScriptSettingsHelper.GetScriptJob(connection, scriptId);
		}
		#endregion
		/// <summary>
		/// Converts nested dictionaries first so that every level can write itself as XML; null
		/// input gives null output.
		/// </summary>
		public static string ToXml(IDictionary<string, object> dict)
		{
			if (dict == null) return null;
			return ToXml((IXmlSerializable)ToSerializableDictionary(dict));
		}
		public static string ToXml(IXmlSerializable o)
		{
			if (o == null) return null;
			// 4096 is only the starting capacity; the builder grows as needed.
			StringBuilder sb = new StringBuilder(4096);
			// The writer is disposed before the builder is read so that all output is flushed.
			// With default settings the text starts with an XML declaration, followed by whatever
			// the object's WriteXml emits.
			using (XmlWriter writer = XmlWriter.Create(sb))
				o.WriteXml(writer);
			return sb.ToString();
		}
		/// <summary>
		/// Copies key by key: nested dictionaries are converted recursively, Currency values become
		/// their ToString text, and all other values are stored unchanged.
		/// </summary>
		public static SerializableDictionary<string, object> ToSerializableDictionary(IDictionary<string, object> dict)
		{
			if (dict == null) return null;
			SerializableDictionary<string, object> result = new SerializableDictionary<string, object>();
			foreach (KeyValuePair<string, object> kvp in dict)
			{
				if (kvp.Value is IDictionary<string, object>)
					result[kvp.Key] = ToSerializableDictionary((IDictionary<string, object>)kvp.Value);
				else if (kvp.Value is MetaDataDefinition.Revisions.R1.Currency)
					result[kvp.Key] = kvp.Value.ToString();
				else
					result[kvp.Key] = kvp.Value;
			}
			return result;
		}
		
		// MaximumWaitForSeconds is the max wait time for SynchronizeDataAsync method. 
		// Is it the maximum time the thread is handled by our process.
		// Should the script last beyond this time, ASP.NET may abort it or if the MaximumWaitForSeconds > executionTimeout, 
		// then the application pools recycling will abort this long running script.
		const int MaximumWaitForSeconds = 20;
        
	}
}
