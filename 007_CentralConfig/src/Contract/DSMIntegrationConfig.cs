/*
 * Serializable holder for a single integration endpoint URL string.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class DSMIntegrationConfig
	{
		public string Url { get; set; }
	}
}
