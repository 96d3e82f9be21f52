/*
 * Reads escalation schedule records for the session behind the current HTTP request.
 * GetEscalations loads one schedule and the schedules linked directly to it as EscalationDetails,
 * and resolves each linked escalation setting's name at most once per call.
 * GetAllAncestorsAndDescendents loads the parent links of every schedule that shares one name and
 * lets EscalationNavigator walk them from a given record. Both methods build their own
 * SessionContext from HttpContext.Current and open and dispose their own connection, so they need
 * a live request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer;
using SaaS.WebUI.Context;
using SaaS.WebUI.Escalation.src.controllers;

namespace SaaS.WebUI.AppSetup
{
    public static partial class EscalationScheduleReaderWriter
    {
        /// <summary>
        /// Returns the record whose RecId is parentEscId plus every record whose parent link points
        /// to it. The parent itself is flagged IsDefaultEntry and is left out unless
        /// includeDefaultEntry is true.
        /// </summary>
        private static IEnumerable<EscalationDetails> GetEscalations(EscalationType escalationType, string parentEscId, bool includeDefaultEntry)
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var result = new List<EscalationDetails>();
            // Caches setting names by ParentLink_RecID, so ten children of one setting cost one
            // GetSettingById call instead of ten.
            var settingNames = new Dictionary<string, string>();

            using (var conn = new Connection(context))
            {
                var query = new ObjectQuery(context, false);
                var table = query.AddTable(Tags.EscScheduleTable);
                query.Connection = conn;
                query.AddFields(Tags.EscScheduleTable, Tags.RecId, Tags.FullName, Tags.Name, Tags.ObjectType, Tags.FieldName, Tags.FieldValue, Tags.HOPId,
                    Tags.TotalTime, Tags.BreachDateTimeFieldName, Tags.InheritLevels, Tags.InheritBreach, Tags.L1On, Tags.L2On, Tags.L3On,
                    Tags.L1Percentage, Tags.L2Percentage, Tags.L3Percentage, Tags.L1ActionId, Tags.L2ActionId, Tags.L3ActionId, Tags.BreachActionId,
                    Tags.IsActive, Tags.ParentEscScheduleLin_RecID, "ParentLink_RecID");
                query.AddWhere(r => r.of[table, Tags.ParentEscScheduleLin_RecID] == parentEscId || r.of[table, Tags.RecId] == parentEscId, false);

                foreach (Record r in query)
                {
                    var recId = (string)r.of[table, Tags.RecId];
                    var isDefault = recId == parentEscId;
                    if (isDefault && !includeDefaultEntry)
                    {
                        continue;
                    }

                    var settingId = (string)r.of[table, "ParentLink_RecID"];
                    string settingName;
                    // Null or empty setting ids are never looked up, so their EscSettingName stays
                    // null.
                    if (!string.IsNullOrEmpty(settingId) && !settingNames.TryGetValue(settingId, out settingName))
                    {
                        settingName = new EscalationSettingController(context).GetSettingById(settingId, false, false).Name;
                        settingNames[settingId] = settingName;
                    }

                    // FetchBool gives a nullable flag; comparing it with true maps null to false,
                    // the same as for the other flags below.
                    var isActive = r.of[table, Tags.IsActive].FetchBool() == true;
                    // TotalTime falls back to 0 when null. IsActive and OriginalIsActive both
                    // start from the same loaded flag.
                    result.Add(new EscalationDetails
                    {
                        RecId = recId,
                        FullName = (string)r.of[table, Tags.FullName],
                        Name = (string)r.of[table, Tags.Name],
                        ObjectType = (string)r.of[table, Tags.ObjectType],
                        FieldName = (string)r.of[table, Tags.FieldName],
                        FieldValue = (string)r.of[table, Tags.FieldValue],
                        HOPId = (string)r.of[table, Tags.HOPId],
                        TotalTime = r.of[table, Tags.TotalTime].FetchInt() ?? 0,
                        BreachDateTimeFieldName = (string)r.of[table, Tags.BreachDateTimeFieldName],
                        InheritLevels = r.of[table, Tags.InheritLevels].FetchBool() == true,
                        InheritBreach = r.of[table, Tags.InheritBreach].FetchBool() == true,
                        L1On = r.of[table, Tags.L1On].FetchBool() == true,
                        L2On = r.of[table, Tags.L2On].FetchBool() == true,
                        L3On = r.of[table, Tags.L3On].FetchBool() == true,
                        L1Percentage = r.of[table, Tags.L1Percentage].FetchShort(),
                        L2Percentage = r.of[table, Tags.L2Percentage].FetchShort(),
                        L3Percentage = r.of[table, Tags.L3Percentage].FetchShort(),
                        L1ActionId = FormatActionId(r.of[table, Tags.L1ActionId]),
                        L2ActionId = FormatActionId(r.of[table, Tags.L2ActionId]),
                        L3ActionId = FormatActionId(r.of[table, Tags.L3ActionId]),
                        BreachActionId = FormatActionId(r.of[table, Tags.BreachActionId]),
                        IsActive = isActive,
                        OriginalIsActive = isActive,
                        ParentEscScheduleLink = (string)r.of[table, Tags.ParentEscScheduleLin_RecID],
                        EscSettingRecId = settingId,
                        EscSettingName = settingId != null && settingNames.ContainsKey(settingId) ? settingNames[settingId] : null,
                        IsDefaultEntry = isDefault
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the schedule name from Tags.Incident, " - " and escSettingName, and loads the id
        /// and parent id of every schedule with exactly that name. It returns the distinct ids that
        /// EscalationNavigator.GetAllAncestorsAndChildren yields for recId.
        /// </summary>
        private static IEnumerable<string> GetAllAncestorsAndDescendents(string recId, string escSettingName)
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var name = string.Format("{0} - {1}", Tags.Incident, escSettingName);
            var map = new List<EscalationMap>();

            using (var conn = new Connection(context))
            {
                var query = new ObjectQuery(context, false);
                var table = query.AddTable(Tags.EscScheduleTable);
                query.Connection = conn;
                query.AddFields(Tags.EscScheduleTable, Tags.RecId, Tags.Name, Tags.ParentEscScheduleLin_RecID);
                query.AddWhere(r => r.of[table, Tags.Name] == name, false);
                foreach (Record r in query)
                {
                    // Null ids and parent links become empty strings before they reach the
                    // navigator.
                    map.Add(new EscalationMap
                    {
                        Id = (string)r.of[table, Tags.RecId] ?? string.Empty,
                        ParentId = (string)r.of[table, Tags.ParentEscScheduleLin_RecID] ?? string.Empty
                    });
                }
            }

            // Distinct drops ids the navigator reports more than once. The map is already in
            // memory, so this runs after the connection is closed.
            return new EscalationNavigator(map).GetAllAncestorsAndChildren(recId).Distinct().ToList();
        }
    }
}
