/*
 * Notification type with explicit values: Maintenance is 0, Release is 1.
 */
namespace CentralConfig.Contract
{
	public enum MaintenanceTypeDetails
	{
		Maintenance = 0,
		Release = 1
	}
}
