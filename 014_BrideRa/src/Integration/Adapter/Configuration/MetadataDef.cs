/*
 * Metadata of a source: its name, which the containers set to the tenant id or the folder, and its
 * tables.
 */
using System;
using System.Collections.Generic;
using CentralConfig.Contract;

namespace BrideRa.Integration.Adapter.Configuration
{
	[Serializable]
	public class MetadataDef
	{
		public string Name { get; set; }

		public List<MDTableDef> Tables { get; set; } = new List<MDTableDef>();
	}
}
