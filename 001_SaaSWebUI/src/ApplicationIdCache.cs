/*
 * Holds a process-wide, read-only list of application ids that UpdateCachedIds refreshes from
 * ManagementInstance. Readers get whichever list was last swapped in under the lock.
 */
using System.Collections.Generic;
using SaaS.WebUI.Management;

namespace SaaS.WebUI
{
	public static class ApplicationIdCache
	{
		private static readonly object SyncRoot = new object();
		private static IReadOnlyList<string> _cachedIds = new List<string>();

		public static IReadOnlyList<string> CachedIds
		{
			get
			{
				lock (SyncRoot)
				{
					return _cachedIds;
				}
			}
		}

		public static void UpdateCachedIds()
		{
			var ids = ManagementInstance.GetAllApplicationIds() ?? new List<string>();
			lock (SyncRoot)
			{
				_cachedIds = ids.AsReadOnly();
			}
		}
	}
}
