/*
 * Lists two week-schedule choices, MonToFri and AllWeek, for application setup.
 */
namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
	public enum WeekSchedule
	{
		MonToFri,
		AllWeek
	}
}
