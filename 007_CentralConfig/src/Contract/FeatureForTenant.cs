/*
 * Serializable feature name paired with its TenantFeatureState value.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class FeatureForTenant
	{
		public string FeatureName { get; set; }

		public TenantFeatureState state { get; set; }
	}
}
