/*
 * Serializable module id and name with an active flag.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class ModuleLicenseDescriptor
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public bool IsActive { get; set; }
	}
}
