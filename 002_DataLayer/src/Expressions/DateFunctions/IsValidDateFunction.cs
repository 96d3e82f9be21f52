/*
 * Supplies the schedule test for IsValidDate: the schedule and UTC value are passed to
 * HoursOfOperation.ScheduleContainsDate, and its answer becomes the function's result.
 */
using System;
using DataLayer.Extensions;
using MetaDataDefinition;
using static DataLayer.ExpressionStatus;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.DateFunctions
{
    class IsValidDateFunction : BaseValidDateFunction
    {
        public override string Name => "IsValidDate";

        protected override bool DoesScheduleContain(DateTime utcDateTime, HOPdefinition hopDefinition)
        {
            return  HoursOfOperation.ScheduleContainsDate(hopDefinition, utcDateTime);
        }
    }
}
