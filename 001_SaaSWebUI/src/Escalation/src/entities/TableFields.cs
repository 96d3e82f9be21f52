/*
 * Holds three List<Array> field lists, one each for all, validation and link fields.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Escalation.src.entities
{
  public class TableFields
  {
    #region Properties

    public List<Array> AllFields { get; set; }
    public List<Array> ValidationFields { get; set; }
    public List<Array> LinkFields { get; set; }

    #endregion Properties
  }
}
