// Stands in for the IIS management API (Microsoft.Web.Administration) (no NuGet package here): Microsoft.Web.Administration.ApplicationPoolCollection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
	public sealed class ApplicationPoolCollection : IEnumerable<ApplicationPool>
	{
		/// <summary>
		/// Pools live only in this list; unlike IIS, nothing here writes them to
		/// applicationHost.config.
		/// </summary>
		private readonly List<ApplicationPool> _pools = new List<ApplicationPool>();

		public int Count
		{
			get { return _pools.Count; }
		}

		public ApplicationPool this[string name]
		{
			get { return _pools.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}

		public ApplicationPool Add(string name)
		{
			var pool = new ApplicationPool(name);
			_pools.Add(pool);
			return pool;
		}

		public IEnumerator<ApplicationPool> GetEnumerator()
		{
			return _pools.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
