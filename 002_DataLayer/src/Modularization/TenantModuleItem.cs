/*
 * Serializable abstract base for module items, holding the item name, the owning module name and a
 * license key.
 */
using System;

namespace DataLayer.Modularization
{
	[Serializable]
	public abstract class TenantModuleItem
	{
		public string Name { get; set; }
		public string ModuleName { get; set; }
		public string LicenseKey { get; set; }
	}
}
