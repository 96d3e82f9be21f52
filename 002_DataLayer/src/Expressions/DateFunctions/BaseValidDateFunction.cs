/*
 * Shared base for date validity functions that take a date/time and an optional hours-of-operation
 * schedule and return a boolean. Evaluation first checks that the first argument converts to a
 * DateTime. With no schedule argument, that conversion result is the answer. With a schedule, the
 * value is marked as UTC and the subclass decides, through DoesScheduleContain, whether the
 * schedule contains it.
 */
using DataLayer.Extensions;
using static DataLayer.ExpressionStatus;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using System;
using System.Collections.Generic;

namespace DataLayer.Expressions.DateFunctions
{
    internal abstract class BaseValidDateFunction : IExpressionFunction
    {
        public abstract string Name { get; }

        /// <summary>
        /// Rebuilt on every access. Name is read from the subclass, so each derived function passes
        /// its own name to the result type and to the schedule helpers.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl()
        {
            MinimumArgumentCount = 1,
            MaximumArgumentCount = 2,
            Category = "Date Functions",
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Reports,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
            ResultType = typeof(bool),
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Boolean, Name = Name },
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>()
            {
                new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.DateTime, Name = "utcValue", Optional = false },
                new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "hopIdOrName", Optional = true }
            },
            CheckFunc = (FunctionNode node, IList<TypedValue> argList, TypeDescriptor requiredType, Status status) =>
                argList.Count < 2 || ExpressionFunctionImpl.CheckHOPCalendar(argList[1], status, Name, 0),
            Eval = (object[] args, ExpressionEvalContext ec) =>
            {
                // First determine if the base value converts to a DateTime. If it doesn't we say that the argument isn't valid.
                bool ok = DBDataTypeConversion.TryConvertValueToType(DBDataType.DateTime, args[0], out object val, null, ec.SessionContext).ok;

                // With one argument, a convertible value gives true and an unconvertible one
                // false. With two arguments, an unconvertible value gives false before the
                // schedule is ever looked up.
                if (args.Length == 1 || !ok)
                    return ok; // Either we only got a deadline value to evaluate or we got an unusable date/time.


                HOPdefinition hopDefinition = ExpressionFunctionImpl.GetHOPScheduleArg(ec, args, 1, Name);
                // SpecifyKind only relabels the value as UTC without shifting its clock time, so
                // the converted value is taken to already be in UTC.
                DateTime dt = DateTime.SpecifyKind((DateTime)val, DateTimeKind.Utc);

                return DoesScheduleContain(dt, hopDefinition);
            }
        };

        /// <inheritdoc/>
        public bool IsEnabled => true;

        protected abstract bool DoesScheduleContain(DateTime utcDateTime, HOPdefinition hopDefinition);
    }
}
