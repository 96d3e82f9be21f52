/*
 * Serializable table name with field names; Fields starts as an empty list, not null.
 */
using System;
using System.Collections.Generic;

namespace CentralConfig.Contract
{
	[Serializable]
	public class MDTableDef
	{
		public string Name { get; set; }

		public List<string> Fields { get; set; } = new List<string>();
	}
}
