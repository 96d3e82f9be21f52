/*
 * Serializable item entry: name, item type, subtype flag, and its module's name, license key and
 * state id.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class DisabledModuleItem
	{
		public string Name { get; set; }

		public string ItemType { get; set; }

		public bool IncludeSubtypes { get; set; }

		public string ModuleName { get; set; }

		public string LicenseKey { get; set; }

		public string ModuleStateId { get; set; }
	}
}
