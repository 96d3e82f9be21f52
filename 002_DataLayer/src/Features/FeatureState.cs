/*
 * Gives aliases for UserFeatureState: Disabled and Off both map to OFF, and On and ACTIVE both map
 * to ON.
 */
using CentralConfig.Contract;

namespace DataLayer.Features
{
	public static class FeatureState
	{
		public const UserFeatureState Disabled = UserFeatureState.OFF;
		public const UserFeatureState Off = UserFeatureState.OFF;
		public const UserFeatureState On = UserFeatureState.ON;
		public const UserFeatureState ACTIVE = UserFeatureState.ON;
	}
}
