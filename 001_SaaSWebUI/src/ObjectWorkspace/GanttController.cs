/*
 * Builds Gantt chart entries from query records using the chart's metadata. CreateMilestoneRecord
 * and CreateTaskRecord read a record's primary key, dates and percent-complete fields into a
 * GanttTask. They render names and labels with ExpressionFieldHelper.ParseFieldExpression and
 * convert dates to the session's local time, written as text in dateTimeFormat. Null dates and
 * percentages are replaced with fallback values and flagged, so the front end can tell them apart.
 * GetObjectGanttTaskDependencies loads the chart by name and gathers task and milestone
 * dependencies according to the chart's flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using ServiceManager.Data.DataTypes;
using ServiceManager.Logging;
using ServiceManager.Shared.Serialization;
using SaaS.WebUI.Exceptions;
using FieldValue = DataLayer.ObjectDataValue;


namespace SaaS.WebUI.ObjectWorkspace
{
   public partial class GanttController
    {
        /// <summary>
        /// Placeholder used for missing start dates. It is captured once when the type is
        /// initialized, so every null date gets that same moment for the life of the process.
        /// </summary>
        public static DateTime fakeDateTime = DateTime.Now;
        /// <summary>
        /// Local time without a zone offset or fraction of a second.
        /// </summary>
        public static string dateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Returns null for a record whose id is already in processed, so a milestone reached
        /// through several rows yields one entry. processed must be non-null and is updated by this
        /// call.
        /// </summary>
        private static GanttTask CreateMilestoneRecord(Record r, ObjectTable table, IGanttChartMetaData ganttChart, ISessionContext sessionContext,  ref List<string> processed)
        {
            var recId = r.of[table, table.Table.PrimaryKeyFieldRef].GetValue().ToString();
            // if record was already processed then don't do it again
            if (processed.Contains(recId))
            {
                return null;
            }
            
            // Milestones are never leaves and use the record id both as Id and as MilestoneRecId.
            GanttTask milestone = new GanttTask
            {
                IsLeaf = false,
                IsMilestone = true,
                Id = recId,
                MilestoneRecId = recId,
                Name = ExpressionFieldHelper.ParseFieldExpression(ganttChart.MilestoneSubject, ganttChart.MilestoneExpressions, new QueryFieldResolver(r, table.TableKey), table.Table, sessionContext),
                ParentObjectTypeRef = ganttChart.TableRef
            };

            // Image is set only when the chart defines a milestone image expression.
            if (ganttChart.MilestoneImage != null)
            {
                milestone.Image = ExpressionFieldHelper.ParseFieldExpression(ganttChart.MilestoneImage, ganttChart.MilestoneExpressions, new QueryFieldResolver(r, table.TableKey), table.Table, sessionContext);
            }

            // For a missing start, fakeDateTime is used and IsStartDateNull marks it.
            if (r.of[table, ganttChart.MilestoneStartDateFieldRef].IsNull())
            {
                milestone.IsStartDateNull = true;
                milestone.StartDate = fakeDateTime.ToString(dateTimeFormat);

            }
            else
            {
                FieldValue milestoneField = r.of[table, ganttChart.MilestoneStartDateFieldRef];
                DateTime date = DateTimeConversions.ToLocal((DateTime)milestoneField.GetValue(), sessionContext);
                milestone.StartDate = date.ToString(dateTimeFormat);
            }
            // A missing end falls back to the start value, which may itself be the placeholder.
            if (r.of[table, ganttChart.MilestoneEndDateFieldRef].IsNull())
            {
                milestone.EndDate = milestone.StartDate;
                milestone.IsEndDateNull = true;
            }
            else
            {
                FieldValue milestoneField = r.of[table, ganttChart.MilestoneEndDateFieldRef];
                DateTime date = DateTimeConversions.ToLocal((DateTime)milestoneField.GetValue(), sessionContext);
                milestone.EndDate = date.ToString(dateTimeFormat);
            }
            // A null percentage reads as 0, and IsPercentCompleteNull records that it was null.
            milestone.PercentDone = r.of[table, ganttChart.MilestonePercentCompleteFieldRef].FetchDecimal().GetValueOrDefault();
            if (r.of[table, ganttChart.MilestonePercentCompleteFieldRef].IsNull())
            {
                milestone.IsPercentCompleteNull = true;
            }
            // The id is recorded only after the task is fully built.
            processed.Add(recId);
            return milestone;
        }

        /// <summary>
        /// Same mapping as milestones but with the task fields, no duplicate check and an added
        /// RightLabel. Returns null when the primary key is null.
        /// </summary>
        private static GanttTask CreateTaskRecord(Record r, ObjectTable table, IGanttChartMetaData ganttChart, ISessionContext sessionContext)
        {
            if (!r.of[table, table.Table.PrimaryKeyFieldRef].IsNull())
            {
                var recId = r.of[table, table.Table.PrimaryKeyFieldRef].GetValue().ToString();
                // ParentObjectTypeRef is the milestone table here, while milestones point at the
                // chart's own table.
                GanttTask task = new GanttTask
                {
                    Id = recId,
                    Name = ExpressionFieldHelper.ParseFieldExpression(ganttChart.TaskSubject, ganttChart.TaskExpressions, new QueryFieldResolver(r, table.TableKey), table.Table, sessionContext),
                    ParentObjectTypeRef = ganttChart.MilestoneTableRef
                };

                if (r.of[table, ganttChart.TaskStartDateFieldRef].IsNull())
                {
                    task.IsStartDateNull = true;
                    task.StartDate = fakeDateTime.ToString(dateTimeFormat);
                }
                else
                {
                    FieldValue taskField = r.of[table, ganttChart.TaskStartDateFieldRef];
                    DateTime date = DateTimeConversions.ToLocal((DateTime)taskField.GetValue(), sessionContext);
                    task.StartDate = date.ToString(dateTimeFormat);
                }
                // As with milestones, a missing end copies the start date string.
                if (r.of[table, ganttChart.TaskEndDateFieldRef].IsNull())
                {
                    task.EndDate = task.StartDate;
                    task.IsEndDateNull = true;
                }
                else
                {
                    FieldValue taskField = r.of[table, ganttChart.TaskEndDateFieldRef];
                    DateTime date = DateTimeConversions.ToLocal((DateTime)taskField.GetValue(), sessionContext);
                    task.EndDate = date.ToString(dateTimeFormat);
                }
                task.PercentDone = r.of[table, ganttChart.TaskPercentCompleteFieldRef].FetchDecimal().GetValueOrDefault();
                if (r.of[table, ganttChart.TaskPercentCompleteFieldRef].IsNull())
                {
                    task.IsPercentCompleteNull = true;
                }
                task.RightLabel = ExpressionFieldHelper.ParseFieldExpression(ganttChart.TaskRightLabel, ganttChart.TaskExpressions, new QueryFieldResolver(r, table.TableKey), table.Table, sessionContext);
                return task;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the read-only chart metadata by name for the session.
        /// </summary>
        public static IGanttChartMetaData GetGanttChart(string ganttChartName, ISessionContext sessionContext)
        {
            return Meta.Readonly.Get<IGanttChartMetaData>(ganttChartName, sessionContext, null);
        }

        /// <summary>
        /// Task dependencies are added before milestone dependencies; with neither flag set the
        /// list is empty.
        /// </summary>
        public static List<GanttDependency> GetObjectGanttTaskDependencies(string ganttChartName, String objectId, ISessionContext sessionContext)
        {
            var dependencies = new List<GanttDependency>();
            IGanttChartMetaData ganttChart = Meta.Readonly.Get<IGanttChartMetaData>(ganttChartName, sessionContext, null);

            if (ganttChart.IsTaskDependent)
            {
                dependencies.AddRange(GetTaskDependency(ganttChart, objectId, sessionContext));
            }

            if (ganttChart.IsMilestoneDependent)
            {
                dependencies.AddRange(GetMilestoneDependency(ganttChart, objectId, sessionContext));
            }

            return dependencies;
        }
    }
}
