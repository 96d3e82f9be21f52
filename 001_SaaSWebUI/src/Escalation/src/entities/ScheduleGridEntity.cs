/*
 * Flattened, display-ready row for a schedule grid, with time and level values held as strings,
 * ordered by Name alone when sorted.
 */
using System;

namespace SaaS.WebUI.Escalation.src.entities
{
  public class ScheduleGridEntity : IComparable
  {
    #region Properties

    public string Id { get; set; }
    public string ObjectType { get; set; }
    public string TableRef { get; set; }
    public string ParentId { get; set; }
    public string SettingId { get; set; }
    public string Name { get; set; }
    public bool HasChildren { get; set; }
    public int Rank { get; set; }
    public bool InheritBreach { get; set; }
    public bool InheritLevels { get; set; }
    public string Time { get; set; }
    public string HOP { get; set; }
    public string Level1 { get; set; }
    public string Level2 { get; set; }
    public string Level3 { get; set; }
    public bool IsActive { get; set; }

    #endregion Properties

    #region Methods

    public int CompareTo(object obj)
    {
      // A null or non-ScheduleGridEntity argument leaves item null, so reading item.Name throws;
      // names compare under the current culture.
      var item = obj as ScheduleGridEntity;
      return string.Compare(Name, item.Name, StringComparison.CurrentCulture);
    }

    #endregion Methods

  }
}
