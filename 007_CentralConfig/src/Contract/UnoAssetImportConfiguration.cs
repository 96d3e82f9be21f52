/*
 * Serializable import entry pairing a type string with a query string.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class UnoAssetImportConfiguration
	{
		public string Type { get; set; }

		public string QueryString { get; set; }
	}
}
