/*
 * Flat serializable module item record: name, item type as text, subtype flag, module name,
 * license key and module state ID.
 */
using System;

namespace DataLayer.Modularization
{
	[Serializable]
	public class TenantModuleItemRecord
	{
		public string Name { get; set; }
		public string ItemType { get; set; }
		public bool IncludeSubtypes { get; set; }
		public string ModuleName { get; set; }
		public string LicenseKey { get; set; }
		public string ModuleStateId { get; set; }
	}
}
