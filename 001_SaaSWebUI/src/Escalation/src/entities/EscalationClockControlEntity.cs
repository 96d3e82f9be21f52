/*
 * Plain data holder pairing a clock-control field value with a clock state id and name, under a
 * SettingId.
 */
namespace SaaS.WebUI.Escalation.src.entities
{
  public class EscalationClockControlEntity
  {
    #region Properties

    public string RecId { get; set; }
    public string SettingId { get; set; }
    public string ClockControlFieldValue { get; set; }
    public string ClockStateId { get; set; }
    public string ClockStateName { get; set; }

    #endregion Properties
  }
}
