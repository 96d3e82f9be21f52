/*
 * Values follow declaration order, so lowercase on is 1 and On is 3.
 */
namespace CentralConfig.Contract
{
	public enum TenantFeatureState
	{
		unavailable,
		on,
		unlimited,
		On,
		Off,
		Enabled,
		Disabled,
		Pilot
	}
}
