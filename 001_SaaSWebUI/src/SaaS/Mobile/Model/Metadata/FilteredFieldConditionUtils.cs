/*
 * Builds and evaluates field filters for mobile validation lists. FillFilterValues sets each
 * FilteredFieldCondition's FilterValue, either from a source business object or from quick-action
 * prompt values, and uses a private match-anything sentinel for cleared filters. GetOperatorFunc
 * turns a FilterOperator into a predicate over a field value and a filter value, built on
 * ValuesAreEqual, GetComparer and SplitAndUnescape for comma lists. GetFilteredValidationValues
 * chains each condition's filter function onto a sequence of business objects, so an object must
 * pass every condition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SaaS.Data.DataTypes;
using SaaS.Mobile.Model.Models;

namespace SaaS.Mobile.Model.Metadata
{
    internal static class FilteredFieldConditionUtils
    {
        #region Fill Filter Values

        /// <summary>
        /// Overwrites every condition's FilterValue with the source object's value for its
        /// SourceField, whatever was there before.
        /// </summary>
        public static void FillFilterValues(List<FilteredFieldCondition> FilteredFields, BusinessObject sourceBusinessObject)
        {
            for (int i = 0; i < FilteredFields.Count; i++)
            {
                FilteredFields[i].FilterValue = sourceBusinessObject.GetValue(FilteredFields[i].SourceField);
            }
        }

        /// <summary>
        /// Unlike the overload above, an existing filter value survives when no prompt value
        /// matches. A SourceField such as "[Incident]Status" is split so that only a prompt value
        /// with FieldName "Status" and ObjectType "Incident" matches; an unprefixed name matches on
        /// FieldName alone, and the first hit is taken.
        /// </summary>
        internal static void FillFilterValues(List<FilteredFieldCondition> FilteredFields, IEnumerable<QuickActionPromptValue> values, string targetValidationListName)
        {
            for (int i = 0; i < FilteredFields.Count; i++)
            {
                FilteredFieldCondition ffc = FilteredFields[i];
                string sourceFieldName = ffc.SourceField;
                string relatedTableRef = null;
                // The prefix is only recognized when ']' is past position 0, and reading from
                // position 1 assumes the name opens with '['.
                int closingSqBrPos = sourceFieldName.IndexOf("]", StringComparison.InvariantCulture);
                if (closingSqBrPos > 0)
                {
                    relatedTableRef = sourceFieldName.Substring(1, closingSqBrPos - 1);
                    sourceFieldName = sourceFieldName.Substring(closingSqBrPos + 1);
                }
                QuickActionPromptValue actionValue = values.FirstOrDefault(v => String.Equals(v.FieldName, sourceFieldName)
                    && (relatedTableRef == null || String.Equals(v.ObjectType, relatedTableRef)));
                if (ffc.FilterValue != null && actionValue == null)
                {
                    continue; //don't overwrite value!
                }
                // A missing prompt value clears the filter, and so does a prompt value whose
                // validation list is the very list being filtered.
                bool clearFilterValue = actionValue == null;
                if (!clearFilterValue && !String.IsNullOrEmpty(targetValidationListName))
                {
                    clearFilterValue = (targetValidationListName == actionValue.ValidList);
                }
                if (clearFilterValue)
                {
                    // Cleared filters get the sentinel rather than null so that equality tests
                    // against them pass.
                    ffc.FilterValue = EqualToAnythingObject.Instance;
                }
                else
                {
                    ffc.FilterValue = actionValue.ToString();
                }
            }
        }

        /// <summary>
        /// Sentinel whose Equals returns true for any argument. ValuesAreEqual calls
        /// object.Equals(filterValue, fieldValue), which ends in filterValue.Equals(fieldValue)
        /// when both are non-null, so this object in FilterValue makes Equal conditions pass; a
        /// null field value is rejected by object.Equals before this override is reached.
        /// </summary>
        private class EqualToAnythingObject
        {
            private EqualToAnythingObject()
            {
            }

            public override bool Equals(object obj)
            {
                //matches anything!
                return true;
            }

            public override int GetHashCode()
            {
                // Hashing throws because an Equals that is true for everything cannot have a
                // consistent hash code.
                throw new InvalidOperationException("Object is not intended to use in dictionaries.");
            }

            public static readonly EqualToAnythingObject Instance = new EqualToAnythingObject();
        }

        #endregion

        #region Selectable Objects

        /// <summary>
        /// Filters lazily: each condition wraps the previous sequence in another Where, so nothing
        /// runs until enumeration and enumerating again repeats every test. With no conditions the
        /// source sequence itself is returned.
        /// </summary>
        public static IEnumerable<BusinessObject> GetFilteredValidationValues(IEnumerable<BusinessObject> sourceObjects,
            IEnumerable<ObjectFilterCondition> conditions)
        {
            IEnumerable<BusinessObject> filteredObjects = sourceObjects;
            foreach (ObjectFilterCondition ffc in conditions)
            {
                // The function is created once per condition, not inside the per-object lambda.
                Func<BusinessObject, bool> filterFunc = ffc.CreateFilterFunction();
                filteredObjects = filteredObjects.Where(bo => filterFunc(bo));
            }
            return filteredObjects;
        }

        /// <summary>
        /// The comparer for ordering operators is picked once from fieldType and captured by the
        /// returned lambda. Operators not listed throw NotSupportedException.
        /// </summary>
        internal static Func<object, object, bool> GetOperatorFunc(FilterOperator op, Type fieldType)
        {
            switch (op)
            {
                case FilterOperator.Equal:
                    return ((fieldValue, filterValue) => ValuesAreEqual(fieldValue, filterValue));
                case FilterOperator.NotEqual:
                    return ((fieldValue, filterValue) => !ValuesAreEqual(fieldValue, filterValue));
                case FilterOperator.Greater:
                    {
                        IComparer comparer = GetComparer(fieldType);
                        return ((fieldValue, filterValue) => comparer.Compare(fieldValue, filterValue) > 0);
                    }
                case FilterOperator.GreaterOrEqual:
                    {
                        IComparer comparer = GetComparer(fieldType);
                        return ((fieldValue, filterValue) => comparer.Compare(fieldValue, filterValue) >= 0);
                    }
                case FilterOperator.Less:
                    {
                        IComparer comparer = GetComparer(fieldType);
                        return ((fieldValue, filterValue) => comparer.Compare(fieldValue, filterValue) < 0);
                    }
                case FilterOperator.LessOrEqual:
                    {
                        IComparer comparer = GetComparer(fieldType);
                        return ((fieldValue, filterValue) => comparer.Compare(fieldValue, filterValue) <= 0);
                    }
                // InList passes if the whole filter value equals the field, otherwise if any
                // comma-separated item does; for "Open,Closed" a field value "Closed" matches the
                // second item.
                case FilterOperator.InList:
                    return ((fieldValue, filterValue) =>
                    {
                        if (ValuesAreEqual(fieldValue, filterValue))
                        {
                            return true;
                        }
                        string list = Convert.ToString(filterValue, CultureInfo.CurrentCulture);
                        const char separator = ',';
                        foreach (string itemStr in SplitAndUnescape(list, separator))
                        {
                            if (ValuesAreEqual(fieldValue, itemStr))
                            {
                                return true;
                            }
                        }
                        return false;
                    });
                // A null on either side becomes an empty string, and an empty prefix matches every
                // field.
                case FilterOperator.StartsWith:
                    return ((fieldValue, filterValue) =>
                    {
                        string fieldStr = Convert.ToString(fieldValue, CultureInfo.CurrentCulture);
                        string filterStr = Convert.ToString(filterValue, CultureInfo.CurrentCulture);
                        return fieldStr.StartsWith(filterStr, StringComparison.CurrentCulture);
                    });
                default:
                    throw new NotSupportedException(op + " operator is not supported.");
            }
        }

        /// <summary>
        /// Tries three tests in order: object.Equals with the filter value first, so a filter
        /// sentinel's override is consulted; equality when both runtime types match; and last the
        /// current-culture string forms, so int 5 equals string "5".
        /// </summary>
        private static bool ValuesAreEqual(object fieldValue, object filterValue)
        {
            if (object.Equals(filterValue, fieldValue))
            {
                return true;
            }
            if (fieldValue != null && filterValue != null && fieldValue.GetType() == filterValue.GetType())
            {
                return object.Equals(fieldValue, filterValue);
            }
            string str1 = Convert.ToString(fieldValue, CultureInfo.CurrentCulture);
            string str2 = Convert.ToString(filterValue, CultureInfo.CurrentCulture);
            return str1 == str2;
        }

        /// <summary>
        /// Picks a typed default comparer for DateTime, string, int and double, and the general
        /// object comparer otherwise. Used through the non-generic IComparer, a typed comparer
        /// expects both arguments to already be of its type and does not convert them.
        /// </summary>
        internal static IComparer GetComparer(Type type)
        {
            if (type == typeof(DateTime))
            {
                return Comparer<DateTime>.Default;
            }
            if (type == typeof(string))
            {
                return Comparer<string>.Default;
            }
            if (type == typeof(int))
            {
                return Comparer<int>.Default;
            }
            if (type == typeof(double))
            {
                return Comparer<double>.Default;
            }
            return Comparer<object>.Default;
        }


        /// <summary>
        /// Projects each object into a ValidationListDataRecord carrying the value field, the
        /// display field, its RecId and the object itself.
        /// </summary>
        private static IEnumerable<ValidationListDataRecord> GetValidationRecords(
            IEnumerable<BusinessObject> filteredObjects, string valueFieldName, string displayFieldName)
        {
            return filteredObjects.Select(bo => new ValidationListDataRecord(
                bo.GetValue(valueFieldName), bo.GetValue(displayFieldName), bo.RecId, bo));
        }

        /// <summary>
        /// Splits on single separators, with a doubled separator standing for a literal one. For
        /// "a,b,,c" the pair after b is skipped, giving "a" and "b,c"; for "a,,,b" the odd run of
        /// three yields "a," and "b". Each token loses leading whitespace, a leading separator
        /// gives an empty first token, and a trailing one adds no empty last token.
        /// </summary>
        private static string[] SplitAndUnescape(string str, char separator)
        {
            var tokens = new List<string>();
            string oneSeparator = new string(separator, 1);
            string doubleSeparator = new string(separator, 2);
            int index = 0;
            int nextIndex = str.IndexOf(separator);
            while (nextIndex >= 0)
            {
                int scanIndex = nextIndex + 1;
                int separatorCount = 1;
                while (scanIndex < str.Length && str[scanIndex] == separator)
                {
                    scanIndex++;
                    separatorCount++;
                }
                // An even run is all escapes, so scanning continues past it without ending the
                // token.
                if ((separatorCount % 2) == 0)
                {
                    nextIndex = str.IndexOf(separator, scanIndex);
                }
                else
                {
                    // The token ends before the last separator of an odd run; earlier pairs in
                    // that run stay in it and are unescaped next.
                    string token = str.Substring(index, scanIndex - index - 1);
                    // TrimStart with an empty array trims whitespace.
                    token = token.TrimStart(new char[0]).Replace(doubleSeparator, oneSeparator);
                    tokens.Add(token);
                    index = scanIndex;
                    nextIndex = str.IndexOf(separator, index);
                }
            }
            // Whatever follows the last splitting separator becomes the final token.
            if (index < str.Length)
            {
                string token = str.Substring(index);
                token = token.TrimStart(new char[0]).Replace(doubleSeparator, oneSeparator);
                tokens.Add(token);
            }
            return tokens.ToArray();
        }
        #endregion
    }
}
