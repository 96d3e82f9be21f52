/*
 * Serializable id and name pair for one tenant module.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantModule
	{
		public string Id { get; set; }

		public string Name { get; set; }
	}
}
