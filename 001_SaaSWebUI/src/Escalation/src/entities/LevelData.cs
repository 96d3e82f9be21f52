/*
 * Holds one level's field choice: offered fields as List<Array> rows, the chosen field and values.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Escalation.src.entities
{
  public class LevelData
  {
    #region Properties

    public List<Array> AvailableFields { get; set; }
    public string SelectedField { get; set; }
    public List<string> SelectedValues { get; set; }

    #endregion Properties
  }
}
