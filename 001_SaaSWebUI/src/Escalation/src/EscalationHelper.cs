/*
 * Static helpers for the escalation screens: they read field names from table metadata, reshape
 * strings into List<Array> rows, format minute counts as day/hour/minute text, and read DataValue
 * cells with defaults for null. FormatLevelStr builds on FormatTime, whose one-argument form fixes
 * a day at 1440 minutes.
 */
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.Escalation.src
{
  public static class EscalationHelper
  {

    #region Methods

    public static List<string> GetFieldsWithValidationValues(ITableMetaData table)
    {
      // A null table yields an empty list, not null, so callers can enumerate the result directly.
      if (table != null)
      {
        return table.ValidatedFields.Keys.ToList<string>();
      }

      return new List<string>();
    }

    public static string[] GetBooleanFields(ITableMetaData table)
    {
      if (table != null)
      {
        return table.Fields.Where(f => f.Value.DataType == DBDataType.Bool).Select(x => x.Key).ToArray();
      }

      return new string[0];
    }

    /// <summary>
    /// Each string becomes a one-element array, the List&lt;Array&gt; row shape held by
    /// TableFields, LevelData and SettingData.
    /// </summary>
    public static List<Array> WrapStringInArray(List<string> data)
    {
      var wrappedData = new List<Array>();
      foreach (var item in data)
      {
        wrappedData.Add(new string[] { item });
      }
      return wrappedData;
    }

    public static List<Array> WrapStringInArray(Dictionary<string, string> data)
    {
      var wrappedData = new List<Array>();
      foreach (var item in data)
      {
        wrappedData.Add(new string[] { item.Key, item.Value });
      }
      return wrappedData;
    }

    public static string GetNewGuid()
    {
      return Guid.NewGuid().ToString("N");
    }

    public static string FormatLevelStr(int totalTime, int percentage, int hopMinutes)
    {
      // Integer division truncates, so totalTime 7 at 50% gives 3 minutes; totalTime 480, 50% and
      // hopMinutes 480 give "4h (50%)".
      var actualMinutes = (totalTime * percentage) / 100;

      return $"{FormatTime(actualMinutes, hopMinutes)}({percentage}%)";
    }

    public static string FormatTime(int minutesLeft, int hopMinutes)
    {
      var timePassed = string.Empty;

      //Let's prepare display format
      var days = (int)minutesLeft / hopMinutes;
      if (days > 0)
      {
        timePassed += $"{days}d ";
        minutesLeft %= hopMinutes;
      }

      var hours = (int)minutesLeft / 60;
      if (hours > 0)
      {
        timePassed += $"{hours}h ";
        minutesLeft %= 60;
      }

      // Minutes are written when some are left over or when nothing else was written, so 0 gives
      // "0m ".
      if (string.IsNullOrEmpty(timePassed) || minutesLeft > 0)
      {
        timePassed += $"{minutesLeft}m ";
      }

      return timePassed;
    }

    public static string FormatTime(int minutesLeft)
    {
      return FormatTime(minutesLeft, 60 * 24);
    }

    public static int ReadInt(DataValue value)
    {
      if (!value.IsNull())
        return Convert.ToInt32(value.GetValue());

      return 0;
    }

    public static bool ReadBool(DataValue value)
    {
      if (!value.IsNull())
        return Convert.ToBoolean(value.GetValue());

      return false;
    }

    public static string ReadStr(DataValue value)
    {
      if (!value.IsNull())
        return value.GetValue().ToString();

      return string.Empty;
    }

    #endregion Methods
  }
}
