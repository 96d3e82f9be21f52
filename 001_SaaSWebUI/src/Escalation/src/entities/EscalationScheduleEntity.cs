/*
 * Plain property bag for one escalation schedule: the object type and field value it applies to,
 * its total time and HOPId, three percentage levels plus breach and response actions, and its
 * place in a parent/child tree through ParentId, Rank and HasChildren.
 */
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;

namespace SaaS.WebUI.Escalation.src.entities
{
  public class EscalationScheduleEntity
  {
    #region Properties

    public string RecId { get; set; }
    public string FullName { get; set; }
    public string Name { get; set; }
    public string ObjectType { get; set; }
    public string FieldName { get; set; }
    public string FieldValue { get; set; }
    public string HOPId { get; set; }
    public int TotalTime { get; set; }
    public string BreachDateTimeFieldName { get; set; }
    public bool InheritLevels { get; set; }
    public bool L1On { get; set; }
    public bool L2On { get; set; }
    public bool L3On { get; set; }
    public bool InheritBreach { get; set; }
    /// <summary>
    /// EscalationHelper.FormatLevelStr reads these as percentages of TotalTime with truncation, so
    /// TotalTime 600 at 25 gives 150 minutes.
    /// </summary>
    public int L1Percentage { get; set; }
    public int L2Percentage { get; set; }
    public int L3Percentage { get; set; }

    public string L1ActionId { get; set; }
    public string L2ActionId { get; set; }
    public string L3ActionId { get; set; }
    public string BreachActionId { get; set; }
    public bool IsActive { get; set; }

    public int ResponseTime { get; set; }
    public string ResponseActionId { get; set; }
    public bool IsResponseActive { get; set; }

    public string SettingId { get; set; }
    public string ParentId { get; set; }

    /// <summary>
    /// Nullable, unlike the LastModDateTime on EscalationSettingEntity, so it can be left unset.
    /// </summary>
    public DateTime? LastModDateTime { get; set; }
    public string LastModBy { get; set; }

    public int Rank { get; set; }
    public bool HasChildren { get; set; }

    #endregion Properties
  }
}
