/*
 * On and Enabled alias ON, so all three share value 1.
 */
namespace CentralConfig.Contract
{
	public enum UserFeatureState
	{
		OFF = 0,
		ON = 1,
		On = ON,
		Enabled = ON,
		Undefined = 2,
		Unknown = 3,
		SystemONOnlyForThisUserOFFPrecedence = 4,
		Available = 5,
		NotPurchased = 6,
		Deleted = 7
	}
}
