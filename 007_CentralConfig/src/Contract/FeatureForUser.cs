/*
 * Serializable feature name paired with its UserFeatureState value.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class FeatureForUser
	{
		public string FeatureName { get; set; }

		public UserFeatureState state { get; set; }
	}
}
