/*
 * Saves one schedule entry for the current request's session. It inserts a new ScheduleEntry row
 * when the entry has no RecId and updates the matching row otherwise. Save picks the statement,
 * SetScheduleValues writes the same set of columns onto either kind, and the statement runs on a
 * connection that is disposed right after. Failures never escape: a null entry or any exception
 * comes back as HasError with a message.
 */
using System;
using DataLayer;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.AppSetup
{
    public partial class SchedulingServiceImpl
    {
        private const string ScheduleEntryTable = "ScheduleEntry";

        public ScheduleEntryResult Save(ScheduleEntry data)
        {
            var result = new ScheduleEntryResult();
            if (data == null)
            {
                result.HasError = true;
                result.ErrorMessage = "No schedule entry to save.";
                return result;
            }

            try
            {
                ISessionContext sessionContext = new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current));
                using (var conn = new Connection(sessionContext))
                {
                    InsertUpdate statement;
                    // For a new entry, the generated id is written back to data before the insert,
                    // so result.RecId below carries it.
                    if (string.IsNullOrEmpty(data.RecId))
                    {
                        data.RecId = ODB.NewGuid(sessionContext.ApplicationID());
                        var insert = new Insert(ScheduleEntryTable);
                        insert.SetValue(Tags.RecId, data.RecId);
                        statement = insert;
                    }
                    else
                    {
                        string recId = data.RecId;
                        var update = new Update(ScheduleEntryTable);
                        // Only the row whose RecId equals the entry's id is updated.
                        update.AddWhere(r => r.tf[Tags.RecId] == recId);
                        statement = update;
                    }

                    statement.Connection = conn;
                    // Values are set after the statement type is chosen, so inserts and updates
                    // write identical columns.
                    SetScheduleValues(statement, data);
                    statement.Execute();
                }

                result.RecId = data.RecId;
            }
            catch (Exception ex)
            {
                // The exception message becomes ErrorMessage, and result.RecId stays unset because
                // the assignment above was skipped.
                result.HasError = true;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Maps entry properties onto columns. NoEndDate clears EndDate, and UseMethod2 swaps in
        /// RecurEvery1 and MonthNumber1. For example, with UseMethod2 true and RecurEvery1 = 2,
        /// RecurEvery is stored as 2 whatever RecurEvery holds.
        /// </summary>
        private static void SetScheduleValues(InsertUpdate statement, ScheduleEntry data)
        {
            statement.SetValue(Tags.ScheduleEntryType, data.ScheduleEntryType);
            statement.SetValue(Tags.Name, data.Name);
            statement.SetValue(Tags.StartTime, data.StartTime);
            statement.SetValue(Tags.EndTime, data.EndTime);
            statement.SetValue(Tags.StartDate, data.StartDate);
            statement.SetValue(Tags.EndDate, data.NoEndDate ? null : data.EndDate);
            statement.SetValue(Tags.NoEndDate, data.NoEndDate);
            statement.SetValue(Tags.AllDayEvent, data.AllDayEvent);
            statement.SetValue(Tags.RecurEvery, data.UseMethod2 ? data.RecurEvery1 : data.RecurEvery);
            statement.SetValue(Tags.Sunday, data.Sunday);
            statement.SetValue(Tags.Monday, data.Monday);
            statement.SetValue(Tags.Tuesday, data.Tuesday);
            statement.SetValue(Tags.Wednesday, data.Wednesday);
            statement.SetValue(Tags.Thursday, data.Thursday);
            statement.SetValue(Tags.Friday, data.Friday);
            statement.SetValue(Tags.Saturday, data.Saturday);
            statement.SetValue(Tags.DayNumber, data.DayNumber);
            statement.SetValue(Tags.WeekNumber, data.WeekNumber);
            statement.SetValue(Tags.MonthNumber, data.UseMethod2 ? data.MonthNumber1 : data.MonthNumber);
            statement.SetValue(Tags.WeekDay, data.WeekDay);
            statement.SetValue(Tags.UseMethod1, data.UseMethod1);
            statement.SetValue(Tags.UseMethod2, data.UseMethod2);
        }
    }
}
