/*
 * Reads and writes the Incident resolution and response escalation schedules, one pair per
 * priority. LoadIncidentEscalation fetches the resolution and response lists, walks them in step
 * and merges each pair into one IncidentEscalationServiceLevelPriority for the page.
 * SaveIncidentEscalation walks the same pairs, finds the pair whose resolution priority matches
 * the edited item, and writes only the values that differ, inserting a schedule record where none
 * exists yet. Times entered with a unit are turned into minutes before they are compared or
 * stored. Both writes run inside one connection transaction, which is committed only after both
 * succeed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using DataLayer;
using HEAT.SelfService.Models.scObjects;
using MetaDataDefinition.Revisions.R1;
using ServiceManager.Logging;
using StateTable;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    /// <summary>
    /// Class which manages the Escalation Setup contoller page.
    /// </summary>
    partial class EscalationController
    {
        /// <summary>
        /// Turns a quick action id into its display name. On a hit, the ref id is rewritten to the
        /// definition's own Id string. An id that matches no definition is cleared to empty, so the
        /// caller never keeps a dangling reference. A null or empty id is left as it is and gives
        /// an empty name.
        /// </summary>
        private static string FindActionName(ISessionContext ctx, IConnection conn, ref string id)
        {
            if (!String.IsNullOrEmpty(id))
            {
                QuickActionMetaData a = QuickActions.QuickActionsController.GetActionDefinition(id, ctx, conn);
                if (a != null)
                {
                    id = a.Id.ToString();
                    return a.Name;
                }
                id = String.Empty;
            }
            return String.Empty;
        }

        /// <summary>
        /// Builds the page rows for every priority by pairing the resolution and response lists by
        /// position. The loop stops at the end of the shorter list, so a priority present in only
        /// one list gets no row. The priority itself is always taken from the resolution entry.
        /// </summary>
        public static IEnumerable<IncidentEscalationServiceLevelPriority> LoadIncidentEscalation(ISessionContext ctx)
        {
            List<IncidentEscalationServiceLevelPriority> priorities = new List<IncidentEscalationServiceLevelPriority>();
            using (var conn = new Connection(ctx))
            {
                // Load base escalation setup records.
                string resSetupId = null;
                string resScheduleId = null;
                List<EscalationServiceLevelPriority> resolutionEscalations = LoadEscalation(ctx, conn, "Incident", "Resolution", ref resSetupId, ref resScheduleId);
                List<EscalationServiceLevelPriority> responseEscalations = LoadEscalation(ctx, conn, "Incident", "Response", ref resSetupId, ref resScheduleId);

                IEnumerator<EscalationServiceLevelPriority> itRes = resolutionEscalations.GetEnumerator();
                IEnumerator<EscalationServiceLevelPriority> itResp = responseEscalations.GetEnumerator();
                // Both lists are assumed to hold the same priorities in the same order; nothing
                // checks that the paired entries share a priority.
                while (itRes.MoveNext() && itResp.MoveNext())
                {
                    EscalationServiceLevelPriority escLinkRes = itRes.Current;
                    EscalationServiceLevelPriority escLinkResp = itResp.Current;
                    IncidentEscalationServiceLevelPriority esl = new IncidentEscalationServiceLevelPriority();
                    esl.priority = escLinkRes.priority;
                    esl.allowResolution = escLinkRes.allow;
                    esl.resolutionOptions = escLinkRes.options;
                    esl.resolutionTime = escLinkRes.time;
                    esl.resolutionUnit = escLinkRes.unit;
                    esl.resolutionHop = escLinkRes.HOP;
                    esl.resolutionBreachActionId = escLinkRes.breachActionId;
                    esl.resolutionBreachActionName = escLinkRes.breachActionName;
                    esl.allowResponse = escLinkResp.allow;
                    esl.responseOptions = escLinkResp.options;
                    esl.responseTime = escLinkResp.time;
                    esl.responseUnit = escLinkResp.unit;
                    esl.responseHop = escLinkResp.HOP;
                    esl.responseBreachActionId = escLinkResp.breachActionId;
                    esl.responseBreachActionName = escLinkResp.breachActionName;

                    // The title comes from the first enabled side, resolution before response.
                    // Example: if resolution is off and response is on with title "Urgent", the
                    // row shows "Urgent". If neither side is enabled, or the chosen title is
                    // empty, it falls back to "Priority " plus the priority, e.g. "Priority 2".
                    string title = "";
                    if (escLinkRes.allow)
                    {
                        title = escLinkRes.title;
                    }
                    if (escLinkResp.allow && title == "")
                    {
                        title = escLinkResp.title;
                    }
                    if (title == "")
                    {
                        title = "Priority " + escLinkRes.priority;
                    }
                    esl.title = title;
                    priorities.Add(esl);
                }
            }
            return priorities;
        }

        /// <summary>
        /// Converts a time and unit into minutes. Example: 3 Hours gives 180 and 2 Days gives 2880.
        /// Any other unit throws, which aborts the whole save before anything is written. Large day
        /// counts are multiplied in unchecked int arithmetic.
        /// </summary>
        private static int CalculateEscalationTime(int nTime, IncidentEscalationServiceLevelDateUnit unit)
        {
            switch (unit)
            {
                case IncidentEscalationServiceLevelDateUnit.Minutes: return nTime;
                case IncidentEscalationServiceLevelDateUnit.Hours: return nTime * 60;
                case IncidentEscalationServiceLevelDateUnit.Days: return nTime * 60 * 24;
                default: throw new ApplicationException("Wrong time measurement is specified.");
            }
        }

        /// <summary>
        /// Adds level override values to the values dictionary only when one of the first three
        /// options differs from the stored ones in enabled flag, action id or percentage. Both
        /// lists must hold at least three entries, or the indexing throws.
        /// </summary>
        private static void PrepareEscalationRecord(List<IncidentEscalationServiceLevelOption> origOptions, List<IncidentEscalationServiceLevelOption> itemOptions, Dictionary<string, object> values)
        {
            // Check if the options are changed.
            bool changed = false;
            for (int i = 0; i < 3; i++)
            {
                if (origOptions[i].enabled != itemOptions[i].enabled || origOptions[i].actionId != itemOptions[i].actionId || origOptions[i].percentage != itemOptions[i].percentage)
                {
                    changed = true;
                    break;
                }
            }

            // Set the values used to create overrides?
            if (changed)
            {
                // Once any level differs, all three levels are written together and InheritLevels
                // is set to false, so the record stops inheriting from the setup. Keys run L1On,
                // L1ActionId, L1Percentage through L3. Dashes are stripped from action ids, so
                // "ab-cd" is stored as "abcd". If nothing differs, no InheritLevels key is added,
                // and the insert path later defaults it to true.
                values.Add("InheritLevels", false);
                for (int i = 0; i < 3; i++)
                {
                    values.Add(String.Format(CultureInfo.InvariantCulture, "L{0}On", i + 1), itemOptions[i].enabled);
                    values.Add(String.Format(CultureInfo.InvariantCulture, "L{0}ActionId", i + 1), itemOptions[i].actionId.Replace("-", ""));
                    values.Add(String.Format(CultureInfo.InvariantCulture, "L{0}Percentage", i + 1), itemOptions[i].percentage);
                }
            }
        }

        /// <summary>
        /// Saves one edited priority row. The resolution part is written and executed first, then
        /// the response part. Any error reported by either execute throws before Commit is reached.
        /// If no pair matches the item's priority, the method throws after the loop.
        /// </summary>
        public static void SaveIncidentEscalation(ISessionContext ctx, IncidentEscalationServiceLevelPriority item)
        {
            using (var conn = new Connection(ctx))
            {
                ITransaction t = conn.StartTransaction();
                // Load base escalation setup records.
                string resSetupId = null;
                string resScheduleId = null;
                string respSetupId = null;
                string respScheduleId = null;
                List<EscalationServiceLevelPriority> resolutionEscalations = LoadEscalation(ctx, conn, "Incident", "Resolution", ref resSetupId, ref resScheduleId);
                List<EscalationServiceLevelPriority> responseEscalations = LoadEscalation(ctx, conn, "Incident", "Response", ref respSetupId, ref respScheduleId);
                // An empty setup or schedule id means that side has nothing to link a new schedule
                // record to, so the save is refused up front.
                if (resSetupId == "" || respSetupId == "" || resScheduleId == "" || respScheduleId == "")
                {
                    throw new ApplicationException("There is no resolution/response escalation configured for Incident object.");
                }
                IEnumerator<EscalationServiceLevelPriority> itRes = resolutionEscalations.GetEnumerator();
                IEnumerator<EscalationServiceLevelPriority> itResp = responseEscalations.GetEnumerator();
                while (itRes.MoveNext() && itResp.MoveNext())
                {
                    EscalationServiceLevelPriority escLinkRes = itRes.Current;
                    EscalationServiceLevelPriority escLinkResp = itResp.Current;
                    // Only the pair for the edited priority is touched; the others are skipped.
                    if (escLinkRes.priority != item.priority)
                        continue;

                    // Modify resolution record.
                    SaveAndActionResponse resp = new SaveAndActionResponse() { status = "OK" };
                    // Each side gets its own scObjectTransaction and is executed on its own. Both
                    // use the shared connection, so the outer transaction t covers both.
                    using (var os = new scObjectTransaction(ctx, conn))
                    {
                        Dictionary<string, object> values = new Dictionary<string, object>();
                        // Add values used to create override records if changed.
                        int nTime = CalculateEscalationTime(item.resolutionTime, item.resolutionUnit);
                        PrepareEscalationRecord(escLinkRes.options, item.resolutionOptions, values);
                        // A changed breach action also turns off InheritBreach, so the new action
                        // overrides the inherited one.
                        if (escLinkRes.breachActionId != item.resolutionBreachActionId)
                        {
                            values.Add("BreachActionId", item.resolutionBreachActionId.Replace("-", ""));
                            values.Add("InheritBreach", false);
                        }

                        // Perform save operation.
                        if (escLinkRes.recid == null)
                        {
                            // Need to add new schedule record.
                            if (!values.ContainsKey("InheritLevels"))
                            {
                                // A new record inherits levels and breach action unless the checks
                                // above already added an override. The ContainsKey guards are
                                // needed because Dictionary.Add throws on a duplicate key.
                                values.Add("InheritLevels", true);
                            }
                            if (!values.ContainsKey("InheritBreach"))
                            {
                                values.Add("InheritBreach", true);
                            }
                            values.Add("TotalTime", nTime);
                            values.Add("HOPId", item.resolutionHop);
                            values.Add("FullName", "Incident - Resolution - " + item.title);
                            values.Add("ObjectType", "Incident");
                            values.Add("FieldName", "Priority");
                            values.Add("FieldValue", escLinkRes.priority);
                            values.Add("Name", item.title);
                            values.Add("IsActive", item.allowResolution);

                            // The setup and schedule records are associated with the transaction
                            // before the insert. The new schedule is then linked under the setup
                            // and given a "Rev" link to the base schedule.
                            os.Associate(resSetupId, "Bradalin_def_escalation_setting#");
                            os.Associate(resScheduleId, "Bradalin_def_escalation_schedule#");
                            var recId = os.Insert("Bradalin_def_escalation_schedule#", values, resp.errors);
                            os.Link(resSetupId, recId);
                            os.Link(recId, resScheduleId, "Rev");
                        }
                        else
                        {
                            // Prepare update values.
                            if (escLinkRes.title != item.title)
                            {
                                values.Add("Name", item.title);
                                values.Add("FullName", "Incident - Resolution - " + item.title);
                            }
                            if (escLinkRes.time != nTime)
                            {
                                values.Add("TotalTime", nTime);
                            }
                            if (escLinkRes.HOP != item.resolutionHop)
                            {
                                values.Add("HOPId", item.resolutionHop);
                            }
                            if (escLinkRes.allow != item.allowResolution)
                            {
                                values.Add("IsActive", item.allowResolution);
                            }

                            // Update if necessary.
                            if (values.Count > 0)
                            {
                                os.Update("Bradalin_def_escalation_schedule#", escLinkRes.recid, values, resp.errors);
                            }
                        }

                        // Save.
                        os.Execute(resp.errors, new global::DataLayer.ExecuteAction(), resp);
                        // Execute collects failures in resp.errors instead of throwing, so they
                        // are turned into an exception here. That keeps Commit from running.
                        if (resp.errors.HasErrors())
                        {
                            throw new Exception(resp.errors.GetMessageText());
                        }
                    }

                    // Modify responses record.
                    resp = new SaveAndActionResponse() { status = "OK" };
                    // The response side mirrors the resolution side, using the response fields,
                    // the response setup and schedule ids, and the "Incident - Response - " name
                    // prefix.
                    using (var os = new scObjectTransaction(ctx, conn))
                    {
                        Dictionary<string, object> values = new Dictionary<string, object>();
                        // Add values used to create override records if changed.
                        int nTime = CalculateEscalationTime(item.responseTime, item.responseUnit);
                        PrepareEscalationRecord(escLinkResp.options, item.responseOptions, values);
                        if (escLinkResp.breachActionId != item.responseBreachActionId)
                        {
                            values.Add("BreachActionId", item.responseBreachActionId.Replace("-", ""));
                            values.Add("InheritBreach", false);
                        }

                        // Perform save operation.
                        if (escLinkResp.recid == null)
                        {
                            // Need to add new schedule record.
                            if (!values.ContainsKey("InheritLevels"))
                            {
                                values.Add("InheritLevels", true);
                            }
                            if (!values.ContainsKey("InheritBreach"))
                            {
                                values.Add("InheritBreach", true);
                            }
                            values.Add("TotalTime", nTime);
                            values.Add("HOPId", item.responseHop);
                            values.Add("FullName", "Incident - Response - " + item.title);
                            values.Add("ObjectType", "Incident");
                            values.Add("FieldName", "Priority");
                            values.Add("FieldValue", escLinkResp.priority);
                            values.Add("Name", item.title);
                            values.Add("IsActive", item.allowResponse);

                            os.Associate(respSetupId, "Bradalin_def_escalation_setting#");
                            os.Associate(respScheduleId, "Bradalin_def_escalation_schedule#");
                            var recId = os.Insert("Bradalin_def_escalation_schedule#", values, resp.errors);
                            os.Link(respSetupId, recId);
                            os.Link(recId, respScheduleId, "Rev");
                        }
                        else
                        {
                            // Prepare update values.
                            if (escLinkResp.title != item.title)
                            {
                                values.Add("Name", item.title);
                                values.Add("FullName", "Incident - Response - " + item.title);
                            }
                            if (escLinkResp.time != nTime)
                            {
                                values.Add("TotalTime", nTime);
                            }
                            if (escLinkResp.HOP != item.responseHop)
                            {
                                values.Add("HOPId", item.responseHop);
                            }
                            if (escLinkResp.allow != item.allowResponse)
                            {
                                values.Add("IsActive", item.allowResponse);
                            }

                            // Update if necessary.
                            if (values.Count > 0)
                            {
                                os.Update("Bradalin_def_escalation_schedule#", escLinkResp.recid, values, resp.errors);
                            }
                        }

                        // Save.
                        os.Execute(resp.errors, new global::DataLayer.ExecuteAction(), resp);
                        if (resp.errors.HasErrors())
                        {
                            throw new Exception(resp.errors.GetMessageText());
                        }
                    }

                    // Commit runs only after both sides have executed without errors. The method
                    // returns at once because priorities are assumed to be unique.
                    t.Commit();
                    return;
                }
                throw new ApplicationException("Unable to find corresponding priority record.");
            }
        }

        /// <summary>
        /// Reads a field of the given object table from the record. A null value returns the
        /// default df; otherwise the value is converted to type t with Convert.ChangeType, which
        /// throws if it cannot be converted.
        /// </summary>
        private static object nvl(Record r, ObjectTable tbl, string field, Type t, object df)
        {
            DataValue val = r.of[tbl, field];
            if (!val.IsNull())
            {
                return Convert.ChangeType(val.GetValue(), t);
            }
            return df;
        }


        /// <summary>
        /// Same as the overload above, but reads the field through r.tf instead of a
        /// table-qualified lookup.
        /// </summary>
        private static object nvl(Record r, string field, Type t, object df)
        {
            DataValue val = r.tf[field];
            if (!val.IsNull())
            {
                return Convert.ChangeType(val.GetValue(), t);
            }
            return df;
        }
    }

    /// <summary>
    /// The page-facing row for one priority, holding the resolution and the response settings side
    /// by side. The two time and unit pairs are converted to minutes by CalculateEscalationTime
    /// when saved.
    /// </summary>
    public class IncidentEscalationServiceLevelPriority
    {
        public string priority;
        public string title;

        public bool allowResolution;
        public int resolutionTime;		// In minutes.
        public string resolutionHop;
        public string resolutionBreachActionId;
        public string resolutionBreachActionName;
        public IncidentEscalationServiceLevelDateUnit resolutionUnit;
        public List<IncidentEscalationServiceLevelOption> resolutionOptions;


        public bool allowResponse;
        public int responseTime;		// In minutes.
        public string responseHop;
        public string responseBreachActionId;
        public string responseBreachActionName;
        public IncidentEscalationServiceLevelDateUnit responseUnit;
        public List<IncidentEscalationServiceLevelOption> responseOptions;
    };

    /// <summary>
    /// One escalation level. SaveIncidentEscalation compares enabled, percentage and actionId
    /// against the stored level; actionName is not compared.
    /// </summary>
    public class IncidentEscalationServiceLevelOption
    {
        public bool enabled;
        public int percentage;
        public string actionName;
        public string actionId;
    }

    /// <summary>
    /// One stored escalation entry for a priority on one side, resolution or response. A null recid
    /// means no schedule record exists yet, so saving inserts one. time holds minutes, since saves
    /// compare it with the converted value.
    /// </summary>
    internal class EscalationServiceLevelPriority
    {
        public string priority;
        public string title;
        public string recid;
        public string HOP;
        public bool allow;
        public int time;
        public IncidentEscalationServiceLevelDateUnit unit;
        public List<IncidentEscalationServiceLevelOption> options;
        public string breachActionId;
        public string breachActionName;
    };
}
