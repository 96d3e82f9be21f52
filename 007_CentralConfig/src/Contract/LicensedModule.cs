/*
 * Serializable id and name pair describing one licensed module.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class LicensedModule
	{
		public string Id { get; set; }

		public string Name { get; set; }
	}
}
