/*
 * Admin web methods that start metadata validation or a reverse-index rebuild on a background
 * thread, and list or run metadata auto-fixes. Each background task is guarded twice. A
 * per-process lock object, keyed by task and tenant, serializes the check. A tenant-wide
 * SingleTaskController key then refuses a second run while one holds it. The acquired key is
 * handed to the thread, which releases it when done or on failure. The auto-fix methods run
 * synchronously in the request.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Web.Script.Services;
using System.Web.Services;
using DataLayer.MetaData.ReverseIndex;
using HEAT.ObjectMatching.Controllers;
using ServiceManager.Logging;
using SaaS.Localization;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Objects;
using SaaS.WebUI.Restricted;
using SaaS.WebUI.MetadataValidation;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.AdminUI.services
{
	/// <summary>
	/// Webservice to validate metadata
	/// </summary>
	[WebService(Namespace = "SaaS.WebUI.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[ScriptService]
	public class MetadataValidator : AdminUiWebService
	{
		/// <summary>
		/// This map is static, so every request in the process shares it. GetOrAdd gives concurrent
		/// callers the same object for a key, and entries are never removed.
		/// </summary>
		private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

		/// <summary>
		/// Creates a new instance of the <see cref="T:MetadataValidator" /> class.
		/// </summary>
		public MetadataValidator()
		{
		}

		public MetadataValidator(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
		{
		}

		/// <summary>
		/// Start metadata validation
		/// </summary>
		/// <returns>Status code Success if successfully started validation</returns>
		[WebMethod]
		public string BeginCheckAllBusinessObjects()
		{
			SessionAssert();
			AdminRightsAssert();

			// Two requests for the same tenant in this process cannot check and acquire the task
			// key at the same time.
			lock (GetSyncObject("Run", SessionContext))
			{
				SingleTaskController.SingleTaskLock taskLock = null;

				try
				{
					// The key call returns null when the key is already held. An exception is
					// turned into an error string instead of being thrown.
					taskLock = SingleTaskController.TenantLockKey("RMV", SessionContext);
				}
				catch
				{
					return "Error:" + S._S("Unable to check validator status");
				}

				if (taskLock == null)
				{
					return "Error:" + S._S("Validator is already running");
				}

				// The request's session context is copied into a local so the thread captures that
				// value.
				DataLayer.ISessionContextEx sessionContext = SessionContext;

				new Thread(() =>
				{
					var validator = new Validator();
					bool started = false;
					try
					{
						validator.Cultures = LocalizationController.GetSupportedLanguagePackIds(sessionContext);
						started = true;
						// From here on the key is passed to RunValidator, and this thread does not
						// release it.
						validator.RunValidator(sessionContext, string.Empty, taskLock);
					}
					catch (Exception ex)
					{
						new LogAccess().LogError(SubSystemID.METADATA, LoggingContext.FromSessionContext(sessionContext), ex, "Error running metadata validator.");
						// The key is released only if the failure happened before RunValidator was
						// reached, such as while loading cultures. Any error from that release is
						// ignored.
						if (!started)
						{
							try
							{
								SingleTaskController.TenantReleaseKey(taskLock, sessionContext);
							}
							catch (Exception)
							{
							}
						}
					}
				}).Start();
			}

			return "Success";
		}

		/// <summary>
		/// Rebuilds the index of the MetaData Reverse Index
		/// </summary>
		/// <returns>Status code Success if index build started successfully</returns>
		[WebMethod]
		public string RebuildMetaDataIndex()
		{
			SessionAssert();
			AdminRightsAssert();

			lock (GetSyncObject("RebuildIndex", SessionContext))
			{
				SingleTaskController.SingleTaskLock taskLock = null;

				try
				{
					taskLock = SingleTaskController.TenantLockKey("RebuildMetadataIndex", SessionContext);
				}
				catch
				{
					return "Error:" + S._S("Unable to check index build status");
				}

				if (taskLock == null)
				{
					return "Error:" + S._S("The Metadata Index is already building. Check the log for status updates.");
				}

				DataLayer.ISessionContextEx sessionContext = SessionContext;

				new Thread(() =>
				{
					try
					{
						using (var connection = new DataLayer.Connection(sessionContext))
						{
							var indexContext = new MetaDataReverseIndexContext(sessionContext, connection);
							// Clear and build share one transaction, which is committed only after
							// both succeed. An exception skips Commit, and the using block
							// disposes the connection.
							DataLayer.ITransaction transaction = connection.StartTransaction();
							MetaDataReverseIndex.ClearIndex(indexContext);
							MetaDataReverseIndex.BuildIndex(indexContext, ObjectMatchingController.AddObjectMatchings);
							transaction.Commit();
						}
					}
					catch (Exception ex)
					{
						new LogAccess().LogError(SubSystemID.METADATA, LoggingContext.FromSessionContext(sessionContext), ex, "Error building Metadata Reverse Index.");
					}
					finally
					{
						// The rebuild key is released whether the build succeeded or failed, so a
						// later request can start another.
						SingleTaskController.TenantReleaseKey(taskLock, sessionContext);
					}
				}).Start();
			}

			return "Success";
		}

		[WebMethod]
		public void RunMetaDataAutoFix(string messageType)
		{
			SessionAssert();
			AdminRightsAssert();
			// Applying fixes also requires the metadata-change check, which listing fixes does
			// not.
			MetaDataChangeAssert();
			new MetadataValidatorController().FixMetadataValidation(messageType, SessionContext);
		}

		[WebMethod]
		public object[] GetMetaDataAutoFixes()
		{
			SessionAssert();
			AdminRightsAssert();
			return MetadataValidatorController.GetMetadataAutoFixes(SessionContext).ToArray();
		}

		private object GetSyncObject(string suffix, DataLayer.ISessionContext session)
		{
			// The key takes the form Validator.Run.<ApplicationID> or
			// Validator.RebuildIndex.<ApplicationID>, so each task and tenant gets its own lock
			// object.
			var lockKey = "Validator." + suffix + "." + session.ApplicationID();
			return _tenantSyncObject.GetOrAdd(lockKey, k => new object());
		}
	}
}
