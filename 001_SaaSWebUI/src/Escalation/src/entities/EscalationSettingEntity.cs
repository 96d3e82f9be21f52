/*
 * Plain data holder for one escalation setting of an object type, naming the fields it uses for
 * clock control, response reset and object links, and carrying its clock-control entries.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Escalation.src.entities
{
  public class EscalationSettingEntity
  {
    public EscalationSettingEntity()
    {
      // Starts ClockControls empty so a new instance can be added to without a null check.
      ClockControls = new List<EscalationClockControlEntity>();
    }
    #region Properties
    public string RecId { get; set; }
    public string ObjectType { get; set; }
    public string TableRef { get; set; }
    public string Name { get; set; }
    public string ClockControlFieldName { get; set; }
    public bool RecalculateOnReplaced { get; set; }
    public string ResponseResetFieldName { get; set; }
    public string ObjectLinkFieldName { get; set; }
    public List<EscalationClockControlEntity> ClockControls { get; set; }
    public bool StoreWatchHistory { get; set; }
    public string LastModifiedBy { get; set; }
    public DateTime LastModDateTime { get; set; }
    #endregion
  }
}
