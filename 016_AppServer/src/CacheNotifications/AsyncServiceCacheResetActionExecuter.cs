/*
 * Sends a cache reset to every configured server in parallel. ResetCache checks its input, splits
 * the keys into batches and starts one thread-pool task per distinct server. Each task builds the
 * server URL and takes a throttling slot. It then calls Action once per batch with retries and
 * releases the slot. The returned task finishes when all servers are done, then logs
 * FinalLogMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppServer.CacheNotifications.ThrottlingStrategies;
using ServiceManager.Logging;

namespace AppServer.CacheNotifications
{
	public class AsyncServiceCacheResetActionExecuter
	{
		private static readonly LogAccess _logger = new LogAccess();

		public IEnumerable<string> Servers { get; set; }

		public Func<string, object[], object> Action { get; set; }

		public string ActionName { get; set; }

		public string ApplicationId { get; set; }

		public string ServicePath { get; set; }

		public EmptyActionDescription EmptyActionDescription { get; set; }

		public IThrottlingContainer ThrottlingContainer { get; set; }

		public bool UseHttpsForAppServerCommunication { get; set; }

		public string FinalLogMessage { get; set; }

		public IActionStrategiesFactory ActionStrategiesFactory { get; set; }

		public Task ResetCache(string[] parameters)
		{
			var loggingContext = LoggingContext.FromParameters(string.IsNullOrEmpty(ApplicationId) ? LogAccess.SystemLoggingAppName : ApplicationId);
			// With no keys, only the empty-action text is logged; no server is contacted and
			// FinalLogMessage is not written.
			if (parameters == null || parameters.Length == 0)
			{
				_logger.LogDebug(SubSystemID.AppServer_103, loggingContext, (EmptyActionDescription ?? new EmptyActionDescription()).ToString());
				return Task.CompletedTask;
			}

			// Blank names are dropped, and names differing only by case collapse, so "HostA" and
			// "hosta" get a single call.
			var servers = (Servers ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			if (servers.Count == 0 || Action == null)
			{
				return Task.CompletedTask;
			}

			// Batches are materialized once and shared by all server tasks; without a factory, all
			// keys travel as one batch.
			var batches = (ActionStrategiesFactory?.SplitParameters(parameters) ?? new[] { parameters }).ToList();
			var tasks = servers.Select(server => Task.Run(() => NotifyServer(server, batches, loggingContext))).ToArray();
			// The continuation runs whatever the outcome of the tasks, because Action failures are
			// caught per batch inside NotifyServer.
			return Task.WhenAll(tasks).ContinueWith(t =>
			{
				if (!string.IsNullOrEmpty(FinalLogMessage))
				{
					_logger.LogDebug(SubSystemID.AppServer_103, loggingContext, FinalLogMessage);
				}
			});
		}

		private void NotifyServer(string server, IList<string[]> batches, LoggingContext loggingContext)
		{
			var url = (UseHttpsForAppServerCommunication ? "https://" : "http://") + server + (ServicePath ?? string.Empty);
			// A refused slot skips this server for the whole reset with a warning. It returns
			// before the try, so Exit is not called for a slot never taken.
			if (ThrottlingContainer != null && !ThrottlingContainer.TryEnter(server))
			{
				_logger.LogWarn(SubSystemID.AppServer_103, loggingContext, $"{url}: {ActionName} skipped, too many pending requests to {server}.");
				return;
			}

			try
			{
				// A configured value below 1, or no configuration at all, still gives one attempt;
				// with 3, each batch is tried up to three times.
				var maxAttempts = Math.Max(1, ThrottlingContainer?.ThrottlingConfiguration?.ResetRuntimeCacheMaxAttempts ?? 1);
				foreach (var batch in batches)
				{
					for (var attempt = 1; attempt <= maxAttempts; attempt++)
					{
						try
						{
							Action(url, batch.Cast<object>().ToArray());
							break;
						}
						catch (Exception ex)
						{
							// After the last failed attempt, the error is logged and the loop
							// moves on to the next batch instead of stopping.
							if (attempt == maxAttempts)
							{
								_logger.LogError(SubSystemID.AppServer_103, loggingContext, ex, $"{url}: {ActionName} failed after {attempt} attempt(s).");
							}
							else
							{
								_logger.LogWarn(SubSystemID.AppServer_103, loggingContext, ex, $"{url}: {ActionName} failed, retrying.");
							}
						}
					}
				}
			}
			finally
			{
				// Releases the slot even when an exception escapes the batch loop.
				ThrottlingContainer?.Exit(server);
			}
		}
	}
}
