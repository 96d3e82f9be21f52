/*
 * Serializable per-tenant module state: state id, module name and description, and an enabled
 * flag.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantModuleState
	{
		public string ModuleStateId { get; set; }

		public string ModuleName { get; set; }

		public string ModuleDescription { get; set; }

		public bool Enabled { get; set; }
	}
}
