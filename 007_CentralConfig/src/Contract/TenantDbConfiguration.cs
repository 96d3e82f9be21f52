/*
 * Serializable tenant database settings holding only a default currency string.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantDbConfiguration
	{
		public string DefaultCurrency { get; set; }
	}
}
