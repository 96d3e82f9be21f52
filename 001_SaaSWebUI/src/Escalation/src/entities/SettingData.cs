/*
 * Gathers a setting's editing data: the setting entity, business objects as List<Array> rows,
 * clock-control entries with actions, and the table's field lists.
 */
using MetaDataDefinition;
using MetaDataDefinition.Revisions;
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Escalation.src.entities
{
  public class SettingData
  {
    #region Properties

    public EscalationSettingEntity Setting { get; set; }
    public List<Array> BusinessObjects { get; set; }
    public List<EscalationClockControlEntity> ValidationListWithActions { get; set; }
    public TableFields FieldsData { get; set; }

    #endregion Properties
  }
}
