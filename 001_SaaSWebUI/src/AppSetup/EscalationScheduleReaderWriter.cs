/*
 * Reads and writes escalation schedule records. SaveEscalations first copies a changed IsActive
 * from the batch's default entry onto every record in the batch and onto related schedules. It
 * then inserts records that have no RecId and updates the rest. An insert creates the row with
 * placeholder level values, links it to its escalation setting and commits. It then reuses the
 * update path, which writes the real values through EscalationScheduleController. Deletes queue
 * every record in one ObjectTransaction and commit together. EscalationNavigator walks Id/ParentId
 * pairs to collect a record's ancestors and descendants, and stops on cycles.
 */
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;
using SaaS.WebUI.Escalation.src.controllers;
using SaaS.WebUI.Escalation.src.entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Record = DataLayer.Record;

namespace SaaS.WebUI.AppSetup
{
    public static partial class EscalationScheduleReaderWriter
    {
        #region Fields

        /// <summary>
        /// Table and column names passed to the data layer. The field keys must match the schedule
        /// table's columns exactly, or the insert and update dictionaries will not map.
        /// </summary>
        private static class Tags
        {
            public const string EscScheduleTable = "Frs_def_escalation_schedule#";
            public const string EscSettingTable = "frs_def_escalation_setting#";
            public const string EscalationSetting = "EscalationSetting";
            public const string EscalationSchedule = "Frs_def_escalation_schedule";
            public const string RecId = "RecId";
            public const string FieldName = "FieldName";
            public const string FieldValue = "FieldValue";
            public const string HOPId = "HOPId";
            public const string TotalTime = "TotalTime";
            public const string FullName = "FullName";
            public const string ParentEscScheduleLin_RecID = "ParentEscScheduleLin_RecID";
            public const string ParentEscScheduleLin_Category = "ParentEscScheduleLin_Category";
            public const string ObjectType = "ObjectType";
            public const string Name = "Name";
            public const string L1On = "L1On";
            public const string L2On = "L2On";
            public const string L3On = "L3On";
            public const string L1Percentage = "L1Percentage";
            public const string L2Percentage = "L2Percentage";
            public const string L3Percentage = "L3Percentage";
            public const string L1ActionId = "L1ActionId";
            public const string L2ActionId = "L2ActionId";
            public const string L3ActionId = "L3ActionId";
            public const string BreachActionId = "BreachActionId";
            public const string IsActive = "IsActive";
            public const string BreachDateTimeFieldName = "BreachDateTimeFieldName";
            public const string Incident = "Incident";
            public const string Response = "Response";
            public const string Resolution = "Resolution";
            public const string InheritBreach = "InheritBreach";
            public const string InheritLevels = "InheritLevels";
            public const string Default = "Default";
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Delegates with the third argument true. DeleteAllEscalations calls the same overload
        /// with false.
        /// </summary>
        public static IEnumerable<EscalationDetails> GetEscalations(EscalationType escalationType, string parentEscId)
        {
            return GetEscalations(escalationType, parentEscId, true);
        }

        /// <summary>
        /// The sequence is materialised once, so the default-entry pass and the save loop work on
        /// the same objects. Records are written one by one with no enclosing transaction here, so
        /// a failure on a later record leaves earlier ones saved.
        /// </summary>
        public static void SaveEscalations(IEnumerable<EscalationDetails> records)
        {
            var list = records.ToList();
            // Must run before the loop, because it changes IsActive on the records that the loop
            // is about to save.
            HandleDefaultIsActiveChanged(list);

            foreach (var record in list)
            {
                if (string.IsNullOrEmpty(record.RecId))
                {
                    InsertEscalation(record);
                }
                else
                {
                    UpdateEscalation(record);
                }
            }
        }

        /// <summary>
        /// Does nothing unless the batch has a default entry whose IsActive was toggled, and only
        /// the first such entry counts. Related ids from GetAllAncestorsAndDescendents that are
        /// also in the batch are removed from the list, because SaveEscalations saves those itself.
        /// The remaining ids get only their IsActive column written directly.
        /// </summary>
        private static void HandleDefaultIsActiveChanged(IEnumerable<EscalationDetails> records)
        {
            //get default entry
            var defaultEntry = records.FirstOrDefault(x => x.IsDefaultEntry);

            //no default entry to process
            if (defaultEntry == null || !defaultEntry.IsActiveChanged) return;

            //get associated entries
            var associatedEntries = GetAllAncestorsAndDescendents(defaultEntry.RecId, defaultEntry.EscSettingName).ToList();

            //we will update these later
            foreach (var record in records)
            {
                record.IsActive = defaultEntry.IsActive; //update IsActive from default entry
                //remove this item from the added list, then we'll update later
                associatedEntries.RemoveAll(x => x.Equals(record.RecId));
            }

            // Each remaining id is written in its own transaction by UpdateIsActiveFlag.
            foreach (var id in associatedEntries)
            {
                UpdateIsActiveFlag(id, defaultEntry.IsActive);
            }

        }

        /// <summary>
        /// Loads the records and queues a delete for each RecId in a single transaction.
        /// ExecuteAndCommit commits them together.
        /// </summary>
        public static void DeleteAllEscalations(EscalationType escalationType, string parentEscId)
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var errors = new SaveResponseErrors();
            var action = new global::DataLayer.ExecuteAction();

            using (var ot = new ObjectTransaction(context))
            {
                var records = GetEscalations(escalationType, parentEscId, false);
                foreach (var record in records)
                {
                    ot.AddDelete(Tags.EscScheduleTable, record.RecId);
                }

                ObjectSave.ExecuteAndCommit(ot, errors, action);
            }
        }

        /// <summary>
        /// Only RecId is read from each record; all other fields are ignored.
        /// </summary>
        public static void DeleteEscalations(IEnumerable<EscalationDetails> records)
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var errors = new SaveResponseErrors();
            var action = new global::DataLayer.ExecuteAction();

            using (var ot = new ObjectTransaction(context))
            {
                foreach (var record in records)
                {
                    ot.AddDelete(Tags.EscScheduleTable, record.RecId);
                }

                ObjectSave.ExecuteAndCommit(ot, errors, action);
            }
        }

        /// <summary>
        /// Returns the standard hyphenated form of the value when it parses as a Guid, and an empty
        /// string otherwise. For example, a 32-hex-digit value with no hyphens comes back in
        /// 8-4-4-4-12 groups, the reverse of RemoveHyphens.
        /// </summary>
        private static string FormatActionId(ObjectDataValue obj)
        {
            var value = string.Empty;

            var str = (string)obj;
            Guid actionGuid;
            if (!string.IsNullOrEmpty(str) && Guid.TryParse(str, out actionGuid))
            {
                value = actionGuid.ToString();
            }

            return value;
        }

        /// <summary>
        /// One Id and its ParentId, the edge data that EscalationNavigator walks.
        /// </summary>
        public class EscalationMap
        {
            public string Id { get; set; }
            public string ParentId { get; set; }

            public EscalationMap()
            {
            }
        }

        /// <summary>
        /// Navigates an in-memory parent/child graph. Every lookup is a linear scan of the list.
        /// </summary>
        public class EscalationNavigator
        {
            private List<EscalationMap> List { get; set; }

            public EscalationNavigator(IEnumerable<EscalationMap> list)
            {
                if (list == null)
                {
                    throw new ArgumentNullException("list");
                }

                // Copied into a new list, so later changes to the source sequence do not affect
                // navigation.
                List = list.ToList();
            }

            /// <summary>
            /// Returns every id reachable by following child links from id, excluding id itself. A
            /// null or empty id throws ArgumentNullException from NavContext.
            /// </summary>
            public IEnumerable<string> GetDescendents(string id)
            {
                var context = new NavContext(id, new HashSet<string>());
                GetDescendents(id, context);
                return context.Items;
            }

            /// <summary>
            /// Returns the chain of parents from id up to the root, excluding id itself.
            /// </summary>
            public IEnumerable<string> GetAncestors(string id)
            {
                var context = new NavContext(id, new HashSet<string>());
                GetAncestors(id, context);
                return context.Items;
            }

            /// <summary>
            /// Example: with A as parent of B and B as parent of C, calling this for B gives [B, C,
            /// A]. The groups are not merged, so in a cycle an id can appear both as a descendant
            /// and as an ancestor.
            /// </summary>
            public IEnumerable<string> GetAllAncestorsAndChildren(string id)
            {
                var nodes = new List<string>();
                if (string.IsNullOrEmpty(id)) return nodes;
                nodes.Add(id);
                nodes.AddRange(GetDescendents(id));
                nodes.AddRange(GetAncestors(id));

                return nodes;
            }

            private void GetDescendents(string id, NavContext context)
            {
                // Goes depth-first. Skipping ids already collected, or equal to the starting id,
                // ends the recursion on cycles and shared children.
                var children = List.FindAll(x => x.ParentId.Equals(id));
                foreach (var child in children)
                {
                    if (context.Items.Contains(child.Id) || child.Id.Equals(context.OriginalId))
                    {
                        continue;
                    }
                    context.Items.Add(child.Id);
                    GetDescendents(child.Id, context);
                }
            }

            private void GetAncestors(string id, NavContext context)
            {
                // Moves up one parent per call. It stops when the id is not in the list, the
                // parent is empty, the parent was already collected, or the walk returns to the
                // starting id. If several entries share an Id, the first one wins.
                var child = List.FirstOrDefault(x => x.Id.Equals(id));
                if (child == null || string.IsNullOrEmpty(child.ParentId) || context.Items.Contains(child.ParentId) || child.ParentId.Equals(context.OriginalId))
                {
                    return;
                }
                context.Items.Add(child.ParentId);
                GetAncestors(child.ParentId, context);
            }

            /// <summary>
            /// Holds the starting id and the set of ids collected so far, shared across every
            /// recursive call of one walk.
            /// </summary>
            private class NavContext
            {
                public string OriginalId { get; set; }
                public HashSet<string> Items { get; set; }

                public NavContext(string originalId, HashSet<string> items)
                {
                    if (string.IsNullOrEmpty(originalId))
                    {
                        throw new ArgumentNullException("originalId");
                    }
                    if (items == null)
                    {
                        throw new ArgumentNullException("items");
                    }

                    OriginalId = originalId;
                    Items = items;
                }
            }
        }

        /// <summary>
        /// Example: an EscSettingName of "Gold" gives "Incident - Gold".
        /// </summary>
        private static string MakeEscalationName(EscalationDetails record)
        {
            return string.Format("{0} - {1}", Tags.Incident, record.EscSettingName);
        }

        /// <summary>
        /// Example: EscSettingName "Gold", FieldValue "High" and FieldName "Priority" give
        /// "Incident - Gold - High (Priority)".
        /// </summary>
        private static string MakeEscalationFullName(EscalationDetails record)
        {
            return string.Format("{0} - {1} ({2})", MakeEscalationName(record), record.FieldValue, record.FieldName);
        }

        /// <summary>
        /// Inserts the row with both inherit flags true, all levels off at 0%, TotalTime 0 and
        /// IsActive true. It links the row to the setting EscSettingRecId and commits only if the
        /// response is OK with no errors, otherwise it throws with the error text. On success it
        /// stores the real id in record.RecId and then calls UpdateEscalation. That call is what
        /// writes the record's actual levels, percentages, TotalTime and IsActive, and it needs
        /// RecId set first.
        /// </summary>
        private static void InsertEscalation(EscalationDetails record)
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));

            using (var conn = new Connection(context))
            using (var ot = new ObjectTransaction(context, conn, null, null))
            {
                var response = new SaveAndActionResponse { status = "OK" };
                // The ObjectTransaction was built on this connection, so the insert and the link
                // run inside this transaction.
                var transaction = conn.StartTransaction();

                var fields = new Dictionary<string, object>();
                fields.Add(Tags.InheritLevels, true);
                fields.Add(Tags.InheritBreach, true);
                fields.Add(Tags.TotalTime, 0);
                fields.Add(Tags.HOPId, record.HOPId);
                fields.Add(Tags.FullName, MakeEscalationFullName(record));
                fields.Add(Tags.ObjectType, Tags.Incident);
                fields.Add(Tags.FieldName, record.FieldName);
                fields.Add(Tags.FieldValue, record.FieldValue);
                fields.Add(Tags.Name, MakeEscalationName(record));
                fields.Add(Tags.ParentEscScheduleLin_RecID, record.ParentEscScheduleLink);
                fields.Add(Tags.ParentEscScheduleLin_Category, Tags.EscalationSchedule);
                fields.Add(Tags.L1On, false);
                fields.Add(Tags.L2On, false);
                fields.Add(Tags.L3On, false);
                fields.Add(Tags.L1Percentage, 0);
                fields.Add(Tags.L2Percentage, 0);
                fields.Add(Tags.L3Percentage, 0);
                fields.Add(Tags.L1ActionId, RemoveHyphens(record.L1ActionId));
                fields.Add(Tags.L2ActionId, RemoveHyphens(record.L2ActionId));
                fields.Add(Tags.L3ActionId, RemoveHyphens(record.L3ActionId));
                fields.Add(Tags.BreachActionId, RemoveHyphens(record.BreachActionId));
                fields.Add(Tags.BreachDateTimeFieldName, record.BreachDateTimeFieldName);
                fields.Add(Tags.IsActive, true);

                // A temporary id that keys both the insert and the link. The stored id is read
                // back from ot.Ops after Execute.
                var id = ODB.NewGuid(context.ApplicationID());
                ot.AddInsert(true, Tags.EscScheduleTable, id, fields, response.errors);
                // Links the setting row to the new schedule row using the same temporary id.
                ot.AddLink(true, Tags.EscSettingTable, record.EscSettingRecId, Tags.EscScheduleTable, id, string.Empty);
                ot.Execute(response.errors, new global::DataLayer.ExecuteAction(), response);
                if (response.OK() && !response.errors.HasErrors())
                {
                    transaction.Commit();
                    record.RecId = ot.Ops[id].RealId;
                }
                else
                {
                    throw new Exception(response.errors.GetMessageText());
                }
            }

            UpdateEscalation(record);
        }

        /// <summary>
        /// Loads the stored entity by RecId, overwrites the editable fields and saves it.
        /// FieldName, FieldValue, the names, the parent link and the inherit flags are not copied,
        /// so they keep their stored values.
        /// </summary>
        private static void UpdateEscalation(EscalationDetails record)
        {
            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var controller = new EscalationScheduleController(context);
            var entity = controller.GetScheduleById(record.RecId);
            controller.UpdateSchedule(CopyValuesFromDetails(entity, record));
        }

        /// <summary>
        /// Writes only the IsActive column of one schedule record, in its own connection and
        /// transaction.
        /// </summary>
        public static void UpdateIsActiveFlag(string recid, bool isActive)
        {

            var context = new SessionContext(ContextConverter.Convert(HttpContext.Current));

            using (var conn = new Connection(context))
            using (var ot = new ObjectTransaction(context, conn, null, null))
            {
                var response = new SaveAndActionResponse { status = "OK" };
                var transaction = conn.StartTransaction();

                var fields = new Dictionary<string, object>();
                fields.Add(Tags.IsActive, isActive);

                ot.AddUpdate(Tags.EscScheduleTable, recid, fields, response.errors);
                ot.Execute(response.errors, new global::DataLayer.ExecuteAction(), response);
                transaction.Commit();
            }

        }

        /// <summary>
        /// Null or empty input is returned unchanged. Example: "a-b-c" becomes "abc", so a
        /// hyphenated Guid becomes 32 hex digits, the form the action ids are written in.
        /// </summary>
        private static string RemoveHyphens(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                value = value.Replace("-", "");
            }

            return value;
        }

        /// <summary>
        /// Changes the entity it is given and returns that same object. Null percentages become 0
        /// through GetValueOrDefault, and action ids lose their hyphens to match the insert path.
        /// </summary>
        private static EscalationScheduleEntity CopyValuesFromDetails(EscalationScheduleEntity schedule, EscalationDetails details)
        {
            schedule.IsActive = details.IsActive;
            schedule.BreachDateTimeFieldName = details.BreachDateTimeFieldName;
            schedule.BreachActionId = RemoveHyphens(details.BreachActionId);
            schedule.L1ActionId = RemoveHyphens(details.L1ActionId);
            schedule.L2ActionId = RemoveHyphens(details.L2ActionId);
            schedule.L3ActionId = RemoveHyphens(details.L3ActionId);
            schedule.HOPId = details.HOPId;
            schedule.TotalTime = details.TotalTime;
            schedule.L1On = details.L1On;
            schedule.L2On = details.L2On;
            schedule.L3On = details.L3On;
            schedule.L1Percentage = details.L1Percentage.GetValueOrDefault();
            schedule.L2Percentage = details.L2Percentage.GetValueOrDefault();
            schedule.L3Percentage = details.L3Percentage.GetValueOrDefault();

            return schedule;
        }

        #endregion
    }
}
