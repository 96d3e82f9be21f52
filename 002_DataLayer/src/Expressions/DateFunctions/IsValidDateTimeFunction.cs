/*
 * Supplies the schedule test for IsValidDateTime: the schedule and UTC value are passed to
 * HoursOfOperation.ScheduleContains, and its answer becomes the function's result.
 */
using DataLayer.Extensions;
using static DataLayer.ExpressionStatus;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using System;

namespace DataLayer.Expressions.DateFunctions
{
    class IsValidDateTimeFunction : BaseValidDateFunction
    {
        public override string Name => "IsValidDateTime";

        protected override bool DoesScheduleContain(DateTime utcDateTime, HOPdefinition hopDefinition)
        {
            return HoursOfOperation.ScheduleContains(hopDefinition, utcDateTime);
        }
    }
}
