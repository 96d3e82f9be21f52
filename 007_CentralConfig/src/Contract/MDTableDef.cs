using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class MDTableDef
	{
		public string Name { get; set; }
	}
}
