/*
 * Bundles what the schedule dialog needs: the schedule, its setting entity, HOP and action list
 * items, and date-time fields as an untyped array.
 */
using DataLayer;
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Escalation.src.entities
{
  public class ScheduleDialogData
  {
    #region Properties

    public EscalationScheduleEntity scheduleData { get; set; }
    public EscalationSettingEntity clockControl { get; set; }
    public List<HopListItem> hopData { get; set; }
    public List<SaaS.WebUI.Action.ActionListItem> actionsData { get; set; }
    public object[] dateTimeFields { get; set; }

    #endregion Properties
  }
}
