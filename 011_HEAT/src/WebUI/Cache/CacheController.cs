/*
 * Keeps disk caches under a root folder, one subfolder per build version and, inside it, one
 * folder per cache name. Folder objects are made on first request and held in a case-insensitive
 * map. Reset deletes their directories and forgets them, while ResetAll and RemoveOldVersions
 * delete version folders found on disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web.Hosting;

namespace HEAT.WebUI.Cache
{
	public class CacheController
	{
		private const string DefaultCachePath = "~/App_Data/Cache";

		private readonly ConcurrentDictionary<string, CacheFolder> _folders = new ConcurrentDictionary<string, CacheFolder>(StringComparer.OrdinalIgnoreCase);

		public CacheController()
		{
			var configuredPath = ConfigurationManager.AppSettings["CachePath"];
			var virtualPath = string.IsNullOrWhiteSpace(configuredPath) ? DefaultCachePath : configuredPath;
			// A path starting with "~" is mapped by the host. If that gives null, App_Data/Cache
			// under the base directory is used, even for a setting like "~/other". Any other path
			// is taken as it is.
			AppPath = virtualPath.StartsWith("~", StringComparison.Ordinal)
				? (HostingEnvironment.MapPath(virtualPath) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Cache"))
				: virtualPath;
			CurrentVersion = ConfigurationManager.AppSettings["BuildVersion"] ?? "1.0.0.0";
		}

		public string AppPath { get; }

		public string CurrentVersion { get; }

		public CacheFolder this[string folderName]
		{
			get
			{
				// Null and empty names share the folder "default".
				var name = string.IsNullOrEmpty(folderName) ? "default" : folderName;
				return _folders.GetOrAdd(name, n =>
				{
					var folder = new CacheFolder(n, Path.Combine(AppPath, CurrentVersion, n));
					Directory.CreateDirectory(folder.Path);
					return folder;
				});
			}
		}

		public IEnumerable<string> Versions()
		{
			if (!Directory.Exists(AppPath))
			{
				return Enumerable.Empty<string>();
			}

			return Directory.GetDirectories(AppPath).Select(Path.GetFileName).OrderBy(v => v).ToList();
		}

		public void Reset()
		{
			foreach (var folder in _folders.Values)
			{
				folder.Clear();
			}

			_folders.Clear();
		}

		public void ResetAll()
		{
			Reset();
			foreach (var version in Versions())
			{
				Directory.Delete(Path.Combine(AppPath, version), true);
			}
		}

		public void RemoveOldVersions()
		{
			foreach (var version in Versions().Where(v => !string.Equals(v, CurrentVersion, StringComparison.OrdinalIgnoreCase)))
			{
				Directory.Delete(Path.Combine(AppPath, version), true);
			}
		}

		public void RebuildCache(Microsoft.AspNetCore.Http.HttpContext context)
		{
			Reset();
			Directory.CreateDirectory(Path.Combine(AppPath, CurrentVersion));
		}
	}
}
