/*
 * Loads one escalation setting by record id and can add two extra lookups to it: its clock
 * controls, and the business-object key whose value matches the setting's object type.
 */
using System;
using System.Linq;
using DataLayer;
using SaaS.WebUI.Escalation.src.entities;

namespace SaaS.WebUI.Escalation.src.controllers
{
  public partial class EscalationSettingController
  {
    public EscalationSettingEntity GetSettingById(string settingId, bool withClockControls, bool withTableRef)
    {
      var setting = new EscalationSettingEntity();
      if (string.IsNullOrEmpty(settingId))
      {
        return setting;
      }

      using (var conn = new Connection(context))
      {
        var query = new ObjectQuery(context, false);
        var table = query.AddTable(SettingsTableRef);
        query.Connection = conn;
        query.AddFields(SettingsTableRef, GetSettingFields());
        query.AddWhere(r => r.of[table, "RecId"] == settingId, false);
        // Only the first matching row is mapped.
        foreach (Record r in query)
        {
          setting = ReadSettingRecord(table, r);
          break;
        }
      }

      // A blank id or a missing record returns an empty entity, and both optional lookups are
      // skipped.
      if (string.IsNullOrEmpty(setting.RecId))
      {
        return setting;
      }

      if (withClockControls)
      {
        setting.ClockControls = new EscalationClockControlController(context).GetClockControlsBySettingId(setting.RecId);
      }

      if (withTableRef)
      {
        // bo.Value is compared with ObjectType ignoring case, and the first matching Key is kept;
        // with no match, TableRef is left null.
        setting.TableRef = new EscalationController(context).GetBusinessObjects()
          .Where(bo => string.Equals(bo.Value, setting.ObjectType, StringComparison.OrdinalIgnoreCase))
          .Select(bo => bo.Key)
          .FirstOrDefault();
      }

      return setting;
    }
  }
}
