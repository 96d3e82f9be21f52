/*
 * Units that SplitEscalationTime chooses when it shows an escalation time.
 */
namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    public enum IncidentEscalationServiceLevelDateUnit
    {
        Minutes,
        Hours,
        Days
    }
}
