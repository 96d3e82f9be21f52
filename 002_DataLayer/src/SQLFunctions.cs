/*
 * Declares a catalogue of SQL-style operations as extension methods on Query, DataValue and
 * Record, and every body does nothing but throw an Exception whose message, passed through S._S,
 * says the method is not meant to be called at run time. What the methods offer lies in their
 * signatures. Predicates such as Exists, In, Like and Between return bool so they can stand as
 * conditions, and functions such as Count, Trim, DateAdd or LocalYear return DataValue so calls
 * can be chained, as in v.Trim().Len(). Many operations come in two shapes: one extends the
 * operand DataValue, and one extends a Record and takes the operand as its first argument. A call
 * compiled into an expression tree is stored as a node carrying its MethodInfo and arguments
 * instead of being executed.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Resources;
namespace DataLayer
{
    #region SQLFunctions
    /// <summary>
    /// Static and stateless, which C# requires for extension methods. Because no body ever returns,
    /// the method name, the overload chosen, the parameter types and the parameter order are all a
    /// caller gets. Renaming a method or reordering its parameters changes what any expression tree
    /// built from a call records.
    /// </summary>
    public static class SQLFunctions
    {
        /// <summary>
        /// Extends Query rather than DataValue, so the subquery itself is the receiver, as in
        /// q.Exists(). The thrown object is a plain System.Exception, not a derived type, so only a
        /// catch of Exception or an untyped catch traps it.
        /// </summary>
        public static bool Exists(this Query q)
        {
            throw new Exception(S._S("SQLFunctions.Exists is not intended to be called at run time"));
        }
        /// <summary>
        /// A separate method rather than !q.Exists(), so the negation appears as its own method
        /// call instead of a Not node wrapped around an Exists call.
        /// </summary>
        public static bool NotExists(this Query q)
        {
            throw new Exception(S._S("SQLFunctions.NotExists is not intended to be called at run time"));
        }

        /// <summary>
        /// Overload resolution picks this form when the argument is a sequence such as a
        /// List&lt;string&gt;. A string[] variable binds to the params string[] overload instead,
        /// because an identity conversion beats the conversion to IEnumerable&lt;string&gt;.
        /// </summary>
        public static bool In(this DataValue v, IEnumerable<string> c)
        {
            throw new Exception(S._S("SQLFunctions.In is not intended to be called at run time"));
        }

        /// <summary>
        /// Lets a caller write v.In("a", "b") with loose values. The compiler packs them into a new
        /// string[] at the call site, which in an expression tree shows up as an
        /// array-initialisation node holding each argument.
        /// </summary>
        public static bool In(this DataValue v, params string[] c)
        {
            throw new Exception(S._S("SQLFunctions.In is not intended to be called at run time"));
        }

        /// <summary>
        /// Integer twin of the string-sequence overload, so an int[] or List&lt;int&gt; argument
        /// resolves here. No overload accepts strings and ints together, so mixed values do not
        /// compile.
        /// </summary>
        public static bool In(this DataValue v, IEnumerable<int> c)
        {
            throw new Exception(S._S("SQLFunctions.In is not intended to be called at run time"));
        }

        /// <summary>
        /// params int[] form, so v.In(1, 2, 3) compiles without building an array by hand, and each
        /// literal becomes one element of an array created at the call site.
        /// </summary>
        public static bool In(this DataValue v, params int[] c)
        {
            throw new Exception(S._S("SQLFunctions.In is not intended to be called at run time"));
        }

        /// <summary>
        /// Takes a Query as the set, so membership is expressed against a subquery rather than a
        /// fixed list of strings or ints.
        /// </summary>
        public static bool In(this DataValue v, Query q)
        {
            throw new Exception(S._S("SQLFunctions.In is not intended to be called at run time"));
        }

        /// <summary>
        /// Record-receiver form: the record comes first, the tested value moves to the first
        /// argument, and the set is a sequence of DataValue. Both the value and the items can
        /// therefore be computed values rather than plain strings or ints.
        /// </summary>
        public static bool In(this Record r, DataValue v, IEnumerable<DataValue> l)
        {
            throw new Exception(S._S("SQLFunctions.In is not intended to be called at run time"));
        }

        /// <summary>
        /// The NotIn overloads mirror the In overloads one for one, with the same parameter types
        /// and the same resolution rules, so each In shape has a negated call of identical shape.
        /// </summary>
        public static bool NotIn(this DataValue v, IEnumerable<string> c)
        {
            throw new Exception(S._S("SQLFunctions.NotIn is not intended to be called at run time"));
        }

        /// <summary>
        /// As with In, loose string arguments are packed into a string[] at the call site, and an
        /// existing string[] variable binds here rather than to the sequence overload.
        /// </summary>
        public static bool NotIn(this DataValue v, params string[] c)
        {
            throw new Exception(S._S("SQLFunctions.NotIn is not intended to be called at run time"));
        }

        public static bool NotIn(this DataValue v, IEnumerable<int> c)
        {
            throw new Exception(S._S("SQLFunctions.NotIn is not intended to be called at run time"));
        }

        public static bool NotIn(this DataValue v, params int[] c)
        {
            throw new Exception(S._S("SQLFunctions.NotIn is not intended to be called at run time"));
        }

        /// <summary>
        /// Subquery form of the negated membership test, taking the Query as the set.
        /// </summary>
        public static bool NotIn(this DataValue v, Query q)
        {
            throw new Exception(S._S("SQLFunctions.NotIn is not intended to be called at run time"));
        }

        /// <summary>
        /// As with In, the record form takes the value and then the list, moving the tested value
        /// out of the receiver position used by the DataValue forms.
        /// </summary>
        public static bool NotIn(this Record r, DataValue v, IEnumerable<DataValue> l)
        {
            throw new Exception(S._S("SQLFunctions.NotIn is not intended to be called at run time"));
        }

        /// <summary>
        /// The receiver is the tested value, followed by the lower bound and then the upper bound.
        /// All three are DataValue, so the bounds can themselves be computed values.
        /// </summary>
        public static bool Between(this DataValue v, DataValue start, DataValue end)
        {
            throw new Exception(S._S("SQLFunctions.Between is not intended to be called at run time"));
        }

        /// <summary>
        /// Record-receiver predicate taking two DataValue operands, left then right, and returning
        /// bool so it can sit in a condition like the other predicates.
        /// </summary>
        public static bool Constrains(this Record r, DataValue left, DataValue right)
        {
            throw new Exception(S._S("SQLFunctions.Between is not intended to be called at run time"));
        }

        /// <summary>
        /// The pattern is a DataValue, not a string, so a literal has to arrive as a DataValue. The
        /// left operand is the receiver and the right operand is the sole argument.
        /// </summary>
        public static bool Like(this DataValue left, DataValue right)
        {
            throw new Exception(S._S("SQLFunctions.Like is not intended to be called at run time"));
        }

        /// <summary>
        /// Negated counterpart of Like with the same operand order, kept as its own method so the
        /// negation is a distinct call.
        /// </summary>
        public static bool NotLike(this DataValue left, DataValue right)
        {
            throw new Exception(S._S("SQLFunctions.NotLike is not intended to be called at run time"));
        }

        /// <summary>
        /// The searched field is the receiver, followed by two more DataValue arguments:
        /// search_cond first, then language. Swapping the two still compiles because both are
        /// DataValue, so the order is not checked by the compiler.
        /// </summary>
        public static bool Contains(this DataValue field, DataValue search_cond, DataValue language)
        {
            throw new Exception(S._S("SQLFunctions.Contains is not intended to be called at run time"));
        }

        /// <summary>
        /// Same three-operand shape and argument order as Contains.
        /// </summary>
        public static bool NotContains(this DataValue field, DataValue search_cond, DataValue language)
        {
            throw new Exception(S._S("SQLFunctions.NotContains is not intended to be called at run time"));
        }

        /// <summary>
        /// Record form whose arguments are the source sequence first and the value second, the
        /// reverse of In(r, v, l). Here a swap fails to compile, because
        /// IEnumerable&lt;DataValue&gt; and DataValue are not interchangeable.
        /// </summary>
        public static bool Contains2(this Record r, IEnumerable<DataValue> source, DataValue value)
        {
            throw new Exception(S._S("SQLFunctions.Contains2 is not intended to be called at run time"));
        }

        /// <summary>
        /// Parameterless count on the record. All six Count and CountDistinct overloads return
        /// DataValue, so a count can be compared or combined further.
        /// </summary>
        public static DataValue Count(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Count is not intended to be called at run time"));
        }

        /// <summary>
        /// Distinct variant of the parameterless record count, with the same shape.
        /// </summary>
        public static DataValue CountDistinct(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Count is not intended to be called at run time"));
        }

        /// <summary>
        /// Record form with the counted value as its argument, matching the r.F(v) shape used
        /// throughout this class.
        /// </summary>
        public static DataValue Count(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.CountDistinct is not intended to be called at run time"));
        }

        /// <summary>
        /// Record form of the distinct count, taking the value to count as its argument.
        /// </summary>
        public static DataValue CountDistinct(this Record r,DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.CountDistinct is not intended to be called at run time"));
        }

        /// <summary>
        /// DataValue form, so the receiver is the value being counted, as in v.Count().
        /// </summary>
        public static DataValue Count(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.CountDistinct is not intended to be called at run time"));
        }

        /// <summary>
        /// DataValue form of the distinct count, written v.CountDistinct().
        /// </summary>
        public static DataValue CountDistinct(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.CountDistinct is not intended to be called at run time"));
        }

        /// <summary>
        /// Sum, Avg, Max and Min each have exactly two shapes, v.F() and r.F(v), and both return
        /// DataValue, so an aggregate can be nested inside another call.
        /// </summary>
        public static DataValue Sum(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Sum is not intended to be called at run time"));
        }

        public static DataValue Sum(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Sum is not intended to be called at run time"));
        }

        /// <summary>
        /// Same pair of shapes as Sum. The receiver or argument is an unrestricted DataValue, so
        /// whether it is numeric is not checked by the compiler.
        /// </summary>
        public static DataValue Avg(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Avg is not intended to be called at run time"));
        }

        public static DataValue Avg(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Avg is not intended to be called at run time"));
        }

        /// <summary>
        /// Max and Min below share the v.F() and r.F(v) pattern, with nothing but the method name
        /// to tell them apart in a recorded call.
        /// </summary>
        public static DataValue Max(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Max is not intended to be called at run time"));
        }

        public static DataValue Max(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Max is not intended to be called at run time"));
        }

        public static DataValue Min(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Max is not intended to be called at run time"));
        }

        public static DataValue Min(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Max is not intended to be called at run time"));
        }

        /// <summary>
        /// Same two shapes as the aggregates. The argument is a DataValue, so the compiler does not
        /// check that the input is a floating-point value.
        /// </summary>
        public static DataValue FloatToStr2(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.FloatToStr2 is not intended to be called at run time"));
        }

        public static DataValue FloatToStr2(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.FloatToStr2 is not intended to be called at run time"));
        }

        /// <summary>
        /// Exists only in record form. Its three DataValue arguments are the source, start and len,
        /// in the same order as Substring.
        /// </summary>
        public static DataValue Substring0(this Record r, DataValue v, DataValue start, DataValue len)
        {
            throw new Exception(S._S("SQLFunctions.SubString0 is not intended to be called at run time"));
        }

        /// <summary>
        /// start and len are DataValue rather than int, so they can be columns or other calls. The
        /// signature fixes no index base.
        /// </summary>
        public static DataValue Substring(this DataValue v, DataValue start, DataValue len)
        {
            throw new Exception(S._S("SQLFunctions.SubString is not intended to be called at run time"));
        }

        /// <summary>
        /// The record form moves the source value into the first argument and keeps start and len
        /// in the same order.
        /// </summary>
        public static DataValue Substring(this Record r, DataValue v, DataValue start, DataValue len)
        {
            throw new Exception(S._S("SQLFunctions.SubString is not intended to be called at run time"));
        }

        /// <summary>
        /// The methods from Trim through Length follow the v.F() and r.F(v) pattern, which lets
        /// string operations nest. For example, v.Trim().ToUpperCase().Len() is a chain of three
        /// calls, each receiving the DataValue returned by the previous one.
        /// </summary>
        public static DataValue Trim(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Trim is not intended to be called at run time"));
        }

        public static DataValue Trim(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Trim is not intended to be called at run time"));
        }

        /// <summary>
        /// Len and Length are separate methods with identical shapes. A recorded call names
        /// whichever one was written, so swapping one for the other changes what is recorded.
        /// </summary>
        public static DataValue Len(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Len is not intended to be called at run time"));
        }

        public static DataValue Len(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Len is not intended to be called at run time"));
        }

        /// <summary>
        /// Lower-casing operation in the usual two shapes. It returns a DataValue, not a string, so
        /// the result stays usable in further calls.
        /// </summary>
        public static DataValue ToLowerCase(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.ToLowerCase is not intended to be called at run time"));
        }

        public static DataValue ToLowerCase(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.ToLowerCase is not intended to be called at run time"));
        }

        public static DataValue ToUpperCase(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.ToUpperCase is not intended to be called at run time"));
        }

        public static DataValue ToUpperCase(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.ToUpperCase is not intended to be called at run time"));
        }

        /// <summary>
        /// The receiver is the source, followed by a and then s, in that order. The record form
        /// shifts the source into the first argument, giving r.Replace(v, a, s).
        /// </summary>
        public static DataValue Replace(this DataValue v, DataValue a, DataValue s)
        {
            throw new Exception(S._S("SQLFunctions.Replace is not intended to be called at run time"));
        }

        public static DataValue Replace(this Record r, DataValue v, DataValue a, DataValue s)
        {
            throw new Exception(S._S("SQLFunctions.Replace is not intended to be called at run time"));
        }

        public static DataValue Length(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Length is not intended to be called at run time"));
        }

        public static DataValue Length(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.Length is not intended to be called at run time"));
        }

        /// <summary>
        /// Takes only the record and no operand, so it is written as r.EmptyString() and behaves
        /// like a constant-like value in a comparison.
        /// </summary>
        public static DataValue EmptyString(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Length is not intended to be called at run time"));
        }

        /// <summary>
        /// Same operand-free shape as EmptyString, written r.NumericEmpty().
        /// </summary>
        public static DataValue NumericEmpty(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Length is not intended to be called at run time"));
        }

        /// <summary>
        /// Written as v.ToString(), the call binds to the instance ToString inherited from object,
        /// because C# prefers an applicable instance method over an extension. This method is
        /// reached only as SQLFunctions.ToString(v).
        /// </summary>
        public static DataValue ToString(this DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.ToString is not intended to be called at run time"));
        }

        /// <summary>
        /// object.ToString takes no argument, so r.ToString(v) is not captured by it and resolves
        /// to this extension.
        /// </summary>
        public static DataValue ToString(this Record r, DataValue v)
        {
            throw new Exception(S._S("SQLFunctions.ToString is not intended to be called at run time"));
        }

        /// <summary>
        /// The DataValue forms take the search text as a plain string and the position as an int,
        /// so only literal or captured values fit there. The record form takes all three as
        /// DataValue.
        /// </summary>
        public static DataValue Find(this DataValue v, string s)
        {
            throw new Exception(S._S("SQLFunctions.Find is not intended to be called at run time"));
        }

        public static DataValue Find(this DataValue v, string s, int i)
        {
            throw new Exception(S._S("SQLFunctions.Find is not intended to be called at run time"));
        }

        /// <summary>
        /// Record form with the searched value, the search text and the position in that order, all
        /// as DataValue.
        /// </summary>
        public static DataValue Find(this Record r, DataValue v, DataValue s, DataValue i)
        {
            throw new Exception(S._S("SQLFunctions.Find is not intended to be called at run time"));
        }

        /// <summary>
        /// part is a DatePart value rather than a DataValue, so it is fixed in the code. Here the
        /// date is the receiver and part follows, while the record form puts part before the date.
        /// </summary>
        public static DataValue DatePart(this DataValue date, DatePart part)
        {
            throw new Exception(S._S("SQLFunctions.DatePart is not intended to be called at run time"));
        }

        public static DataValue DatePart(this Record r, DatePart part, DataValue date)
        {
            throw new Exception(S._S("SQLFunctions.DatePart is not intended to be called at run time"));
        }

        /// <summary>
        /// This form takes date, part, number, and the record form reorders them to part, number,
        /// date. For example, d.DateAdd(p, n) corresponds to r.DateAdd(p, n, d).
        /// </summary>
        public static DataValue DateAdd(this DataValue date, DatePart part, DataValue number)
        {
            throw new Exception(S._S("SQLFunctions.DateAdd is not intended to be called at run time"));
        }

        public static DataValue DateAdd(this Record r, DatePart part, DataValue number, DataValue date)
        {
            throw new Exception(S._S("SQLFunctions.DateAdd is not intended to be called at run time"));
        }

        /// <summary>
        /// date1 is the receiver and date2 follows part. The record form keeps date1 before date2
        /// but moves part to the front.
        /// </summary>
        public static DataValue DateDiff(this DataValue date1, DatePart part, DataValue date2)
        {
            throw new Exception(S._S("SQLFunctions.DateDiff is not intended to be called at run time"));
        }

        public static DataValue DateDiff(this Record r, DatePart part, DataValue date1, DataValue date2)
        {
            throw new Exception(S._S("SQLFunctions.DateDiff is not intended to be called at run time"));
        }

        /// <summary>
        /// Unlike DateDiff, part is a DataValue rather than the DatePart enum, and a fourth
        /// argument, tz, follows the two dates.
        /// </summary>
        public static DataValue DateDiffSQL(this DataValue date1, DataValue part, DataValue date2, DataValue tz)
        {
            throw new Exception(S._S("SQLFunctions.DateDiffSQL is not intended to be called at run time"));
        }

        public static DataValue DateDiffSQL(this Record r, DataValue part, DataValue date1, DataValue date2, DataValue tz)
        {
            throw new Exception(S._S("SQLFunctions.DateDiffSQL is not intended to be called at run time"));
        }

        /// <summary>
        /// Same receiver-then-part order as DatePart. The record form again places part before the
        /// date.
        /// </summary>
        public static DataValue DateRound(this DataValue date, DatePart part)
        {
            throw new Exception(S._S("SQLFunctions.DateRound is not intended to be called at run time"));
        }

        public static DataValue DateRound(this Record r, DatePart part, DataValue date)
        {
            throw new Exception(S._S("SQLFunctions.DateRound is not intended to be called at run time"));
        }

        /// <summary>
        /// SqlDay, SqlMonth and SqlYear take a single date, with no part or time-zone argument.
        /// This sets them apart from the Local methods further down, which also take timeZone.
        /// </summary>
        public static DataValue SqlDay(this DataValue date)
        {
            throw new Exception(S._S("SQLFunctions.SqlDay is not intended to be called at run time"));
        }

        public static DataValue SqlDay(this Record r, DataValue date)
        {
            throw new Exception(S._S("SQLFunctions.Day is not intended to be called at run time"));
        }

        public static DataValue SqlMonth(this DataValue date)
        {
            throw new Exception(S._S("SQLFunctions.SqlMonth is not intended to be called at run time"));
        }

        public static DataValue SqlMonth(this Record r, DataValue date)
        {
            throw new Exception(S._S("SQLFunctions.SqlMonth is not intended to be called at run time"));
        }

        public static DataValue SqlYear(this DataValue date)
        {
            throw new Exception(S._S("SQLFunctions.SqlYear is not intended to be called at run time"));
        }

        public static DataValue SqlYear(this Record r, DataValue date)
        {
            throw new Exception(S._S("SQLFunctions.SqlYear is not intended to be called at run time"));
        }

        /// <summary>
        /// Record-only, taking left and then right. No DataValue-receiver shape exists for it.
        /// </summary>
        public static DataValue Nvl(this Record r, DataValue left, DataValue right)
        {
            throw new Exception(S._S("SQLFunctions.CurrentLoginId is not intended to be called at run time"));
        }

        /// <summary>
        /// Returns DataValue, not bool, and takes a single value, so it cannot be used directly
        /// where a bool condition is required.
        /// </summary>
        public static DataValue IsNull(this Record r, DataValue value)
        {
            throw new Exception(S._S("SQLFunctions.IsNull is not intended to be called at run time"));
        }

        /// <summary>
        /// The current-user group takes only the record and yields a DataValue, so each call can
        /// sit on either side of a comparison.
        /// </summary>
        public static DataValue CurrentLoginId(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.CurrentLoginId is not intended to be called at run time"));
        }

        /// <summary>
        /// Obsolete with a message and no error flag, so each use raises a compiler warning rather
        /// than an error. The message names CurrentLoginId as the method to use.
        /// </summary>
        [Obsolete("Use CurrentLoginId")]
        public static DataValue CurrentUserName(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.CurrentUserName is not intended to be called at run time"));
        }

        public static DataValue CurrentUserTeam(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.CurrentUserTeam is not intended to be called at run time"));
        }

        /// <summary>
        /// Unlike the other current-user calls, it takes an argument: a loginId DataValue.
        /// </summary>
        public static DataValue UserPresence(this Record r, DataValue loginId)
        {
            throw new Exception(S._S("SQLFunctions.CurrentLoginId is not intended to be called at run time"));
        }

        public static DataValue CurrentUserRecId(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.CurrentUserRecId is not intended to be called at run time"));
        }

        /// <summary>
        /// The field is named by a plain string, so the name is fixed at the call site rather than
        /// computed from another DataValue.
        /// </summary>
        public static DataValue CurrentUserField(this Record r, string fieldName)
        {
            throw new Exception(S._S("SQLFunctions.CurrentUserField is not intended to be called at run time"));
        }

        public static DataValue CurrentUserOrganizationalUnit(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.CurrentUserRecId is not intended to be called at run time"));
        }

        /// <summary>
        /// The methods from CurrentDate through EndOfNextYear take nothing beyond the record,
        /// except LastDays, NextDays, LastWeeks and LastYears, which each take a plain int count.
        /// </summary>
        public static DataValue CurrentDate(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.CurrentDate is not intended to be called at run time"));
        }

        public static DataValue CurrentDateTime(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.CurrentDateTime is not intended to be called at run time"));
        }

        public static DataValue CurrentDateStr(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.CurrentDateStr is not intended to be called at run time"));
        }

        public static DataValue StartOfPreviousMonth(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.StartOfPreviousMonth is not intended to be called at run time"));
        }

        public static DataValue StartOfThisMonth(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.StartOfThisMonth is not intended to be called at run time"));
        }

        public static DataValue EndOfThisMonth(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.EndOfThisMonth is not intended to be called at run time"));
        }

        public static DataValue StartOfThisYear(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.StartOfThisYear is not intended to be called at run time"));
        }

        public static DataValue EndOfThisYear(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.EndOfThisYear is not intended to be called at run time"));
        }

        public static DataValue LastSevenDays(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.LastSevenDays is not intended to be called at run time"));
        }

        /// <summary>
        /// The count is an int, not a DataValue. For example, r.LastDays(14) carries 14 as a
        /// constant argument in an expression tree.
        /// </summary>
        public static DataValue LastDays(this Record r, int daysNumber)
        {
            throw new Exception(S._S("SQLFunctions.LastDays is not intended to be called at run time"));
        }

        public static DataValue NextDays(this Record r, int daysNumber)
        {
            throw new Exception(S._S("SQLFunctions.NextDays is not intended to be called at run time"));
        }

        /// <summary>
        /// Like LastDays, the period count is a plain int rather than a DataValue.
        /// </summary>
        public static DataValue LastWeeks(this Record r, int weekNumber)
        {
            throw new Exception(S._S("SQLFunctions.LastWeeks is not intended to be called at run time"));
        }

        public static DataValue LastYears(this Record r, int yearNumber)
        {
            throw new Exception(S._S("SQLFunctions.LastYears is not intended to be called at run time"));
        }
        public static DataValue LastThirtyDays(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.LastThirtyDays is not intended to be called at run time"));
        }

        public static DataValue Last90Days(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Last90Days is not intended to be called at run time"));
        }

        public static DataValue Last365Days(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Last365Days is not intended to be called at run time"));
        }

        public static DataValue Last3Months(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Last3Months is not intended to be called at run time"));
        }

        public static DataValue Tomorrow(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Tomorrow is not intended to be called at run time"));
        }

        public static DataValue Yesterday(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Yesterday is not intended to be called at run time"));
        }

        public static DataValue Today(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.Today is not intended to be called at run time"));
        }

        public static DataValue StartOfNextYear(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.StartOfNextYear is not intended to be called at run time"));
        }

        public static DataValue EndOfNextYear(this Record r)
        {
            throw new Exception(S._S("SQLFunctions.EndOfNextYear is not intended to be called at run time"));
        }

        /// <summary>
        /// Takes rel and where as DataValue and returns a DataValue count-like value rather than
        /// bool.
        /// </summary>
        public static DataValue WhereCount(this Record r, DataValue rel, DataValue where)
        {
            throw new Exception(S._S("SQLFunctions.WhereCount is not intended to be called at run time"));
        }

        /// <summary>
        /// Record-receiver predicate taking left and right as arguments, whereas Like makes left
        /// the receiver.
        /// </summary>
        public static bool LikeExpression(this Record r, DataValue left, DataValue right)
        {
            throw new Exception(S._S("SQLFunctions.LikeExpression is not intended to be called at run time"));
        }

        /// <summary>
        /// Day, Week, Month, Quarter and Year, the BeginningOf/EndOf pairs and the Add methods all
        /// use the order offset, baseDate, timeZone. For example, r.AddDays(o, d, tz) puts the
        /// offset first, whereas DateAdd puts the number before the date only in its record form.
        /// </summary>
        public static DataValue Day(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.Day is not intended to be called at run time."));
        }

        public static DataValue Week(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.Week is not intended to be called at run time."));
        }

        public static DataValue Month(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.Month is not intended to be called at run time."));
        }

        public static DataValue Quarter(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.Quarter is not intended to be called at run time."));
        }

        public static DataValue Year(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.Year is not intended to be called at run time."));
        }

        /// <summary>
        /// Takes only startDate and endDate, with no time-zone argument, unlike the Diff methods
        /// that follow.
        /// </summary>
        public static DataValue Interval(this Record r, DataValue startDate, DataValue endDate)
        {
            throw new Exception(S._S("SQLFunctions.Interval is not intended to be called at run time."));
        }

        /// <summary>
        /// Beginning and End methods come in seven pairs, from minute up to year, each with the
        /// unit fixed by its name rather than by a DatePart argument.
        /// </summary>
        public static DataValue BeginningOfMinute(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.BeginningOfMinute is not intended to be called at run time."));
        }

        public static DataValue EndOfMinute(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.EndOfMinute is not intended to be called at run time."));
        }

        public static DataValue BeginningOfHour(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.BeginningOfHour is not intended to be called at run time."));
        }

        public static DataValue EndOfHour(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.EndOfHour is not intended to be called at run time."));
        }

        public static DataValue BeginningOfDay(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.BeginningOfDay is not intended to be called at run time."));
        }

        public static DataValue EndOfDay(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.EndOfDay is not intended to be called at run time."));
        }

        public static DataValue BeginningOfWeek(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.BeginningOfWeek is not intended to be called at run time."));
        }

        public static DataValue EndOfWeek(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.EndOfWeek is not intended to be called at run time."));
        }

        public static DataValue BeginningOfMonth(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.BeginningOfMonth is not intended to be called at run time."));
        }

        public static DataValue EndOfMonth(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.EndOfMonth is not intended to be called at run time."));
        }

        public static DataValue BeginningOfQuarter(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.BeginningOfQuarter is not intended to be called at run time."));
        }

        public static DataValue EndOfQuarter(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.EndOfQuarter is not intended to be called at run time."));
        }

        public static DataValue BeginningOfYear(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.BeginningOfYear is not intended to be called at run time."));
        }

        public static DataValue EndOfYear(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.EndOfYear is not intended to be called at run time."));
        }

        /// <summary>
        /// Eight Add methods cover seconds through years. Each fixes its unit by name and keeps the
        /// same offset, baseDate, timeZone order.
        /// </summary>
        public static DataValue AddSeconds(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.AddSeconds is not intended to be called at run time."));
        }

        public static DataValue AddMinutes(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.AddMinutes is not intended to be called at run time."));
        }

        public static DataValue AddHours(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.AddHours is not intended to be called at run time."));
        }

        public static DataValue AddDays(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.AddDays is not intended to be called at run time."));
        }

        public static DataValue AddWeeks(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.AddWeeks is not intended to be called at run time."));
        }

        public static DataValue AddMonths(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.AddMonths is not intended to be called at run time."));
        }

        public static DataValue AddQuarters(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.AddQuarters is not intended to be called at run time."));
        }

        public static DataValue AddYears(this Record r, DataValue offset, DataValue baseDate, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.AddYears is not intended to be called at run time."));
        }

        /// <summary>
        /// Eight Diff methods cover seconds through years, taking date1, date2 and then timeZone.
        /// Swapping the dates still compiles, since all three are DataValue.
        /// </summary>
        public static DataValue DiffSeconds(this Record r, DataValue date1, DataValue date2, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.DiffSeconds is not intended to be called at run time."));
        }

        public static DataValue DiffMinutes(this Record r, DataValue date1, DataValue date2, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.DiffMinutes is not intended to be called at run time."));
        }

        public static DataValue DiffHours(this Record r, DataValue date1, DataValue date2, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.DiffHours is not intended to be called at run time."));
        }

        public static DataValue DiffDays(this Record r, DataValue date1, DataValue date2, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.DiffDays is not intended to be called at run time."));
        }

        public static DataValue DiffWeeks(this Record r, DataValue date1, DataValue date2, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.DiffWeeks is not intended to be called at run time."));
        }

        public static DataValue DiffMonths(this Record r, DataValue date1, DataValue date2, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.DiffMonths is not intended to be called at run time."));
        }

        public static DataValue DiffQuarters(this Record r, DataValue date1, DataValue date2, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.DiffQuarters is not intended to be called at run time."));
        }

        public static DataValue DiffYears(this Record r, DataValue date1, DataValue date2, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.DiffYears is not intended to be called at run time."));
        }

        /// <summary>
        /// Ten Local methods take a date and then timeZone, and each yields one component of that
        /// date as a DataValue.
        /// </summary>
        public static DataValue LocalSecond(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalSecond is not intended to be called at run time."));
        }

        public static DataValue LocalMinute(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalMinute is not intended to be called at run time."));
        }

        public static DataValue LocalHour(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalHour is not intended to be called at run time."));
        }

        public static DataValue LocalDay(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalDay is not intended to be called at run time."));
        }

        public static DataValue LocalWeek(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalWeek is not intended to be called at run time."));
        }

        public static DataValue LocalMonth(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalMonth is not intended to be called at run time."));
        }

        public static DataValue LocalQuarter(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalQuarter is not intended to be called at run time."));
        }

        public static DataValue LocalYear(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalYear is not intended to be called at run time."));
        }

        /// <summary>
        /// Extends the Local set past calendar units, with the same date, timeZone shape.
        /// </summary>
        public static DataValue LocalDayOfWeek(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalYear is not intended to be called at run time."));
        }

        public static DataValue LocalDayOfYear(this Record r, DataValue date, DataValue timeZone)
        {
            throw new Exception(S._S("SQLFunctions.LocalYear is not intended to be called at run time."));
        }
    }
    #endregion
}
