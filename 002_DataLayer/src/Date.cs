/*
 * An immutable calendar date that wraps a DateTime cut to midnight, with day arithmetic,
 * conversions, ordering and invariant-culture text. Every constructor drops the time of day, so
 * Dates made from different times on the same day are equal and hash alike. Null ranks below any
 * Date in the comparison operators, and the implicit conversion to DateTime turns null into
 * DateTime.MinValue.
 */
using System;
using System.Globalization;

namespace DataLayer
{
	[Serializable]
	public sealed class Date : IComparable, IComparable<Date>, IEquatable<Date>
	{
		private readonly DateTime _value;

		public Date(DateTime value)
		{
			// Only the time of day is cleared; the input's Kind is kept, and equality ignores it.
			_value = value.Date;
		}

		public Date(int day, int month, int year)
		{
			// Day comes first in the arguments; an impossible combination such as day 31 of month
			// 4 throws ArgumentOutOfRangeException.
			_value = new DateTime(year, month, day);
		}

		public int Year
		{
			get { return _value.Year; }
		}

		public int Month
		{
			get { return _value.Month; }
		}

		public int Day
		{
			get { return _value.Day; }
		}

		public DayOfWeek DayOfWeek
		{
			get { return _value.DayOfWeek; }
		}

		public static Date Today
		{
			get { return new Date(DateTime.Today); }
		}

		public DateTime ToDateTime(Time time)
		{
			// Hour, minute and second come from the Time; milliseconds are not carried, and the
			// result has Unspecified kind.
			return new DateTime(_value.Year, _value.Month, _value.Day, time.Hour, time.Minute, time.Second);
		}

		public DateTime ToDateTime()
		{
			return _value;
		}

		public Date AddDays(int days)
		{
			return new Date(_value.AddDays(days));
		}

		public Date AddMonths(int months)
		{
			// AddMonths clamps to the end of the month, so day 31 plus one month lands on the last
			// day of a shorter month.
			return new Date(_value.AddMonths(months));
		}

		public Date AddYears(int years)
		{
			return new Date(_value.AddYears(years));
		}

		public static implicit operator DateTime(Date date)
		{
			return ReferenceEquals(date, null) ? DateTime.MinValue : date._value;
		}

		public static explicit operator Date(DateTime value)
		{
			return new Date(value);
		}

		public static bool operator ==(Date a, Date b)
		{
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
			{
				return false;
			}
			return a._value == b._value;
		}

		public static bool operator !=(Date a, Date b)
		{
			return !(a == b);
		}

		public static bool operator <(Date a, Date b)
		{
			return Compare(a, b) < 0;
		}

		public static bool operator >(Date a, Date b)
		{
			return Compare(a, b) > 0;
		}

		public static bool operator <=(Date a, Date b)
		{
			return Compare(a, b) <= 0;
		}

		public static bool operator >=(Date a, Date b)
		{
			return Compare(a, b) >= 0;
		}

		/// <summary>
		/// Handles a null left side here, and CompareTo ranks any Date above a null right side, so
		/// null &lt; date is true and null &lt;= null is true.
		/// </summary>
		private static int Compare(Date a, Date b)
		{
			if (ReferenceEquals(a, null))
			{
				return ReferenceEquals(b, null) ? 0 : -1;
			}
			return a.CompareTo(b);
		}

		public static Date Parse(string s)
		{
			// Uses the invariant culture; a time part in the string is accepted and then dropped,
			// and text that cannot be parsed throws FormatException.
			return new Date(DateTime.Parse(s, CultureInfo.InvariantCulture));
		}

		public int CompareTo(Date other)
		{
			if (ReferenceEquals(other, null))
			{
				return 1;
			}
			return _value.CompareTo(other._value);
		}

		public int CompareTo(object obj)
		{
			if (obj == null)
			{
				return 1;
			}
			if (obj is Date)
			{
				return CompareTo((Date)obj);
			}
			if (obj is DateTime)
			{
				// A DateTime is compared by its date alone, so any time on the same day compares
				// as 0.
				return _value.CompareTo(((DateTime)obj).Date);
			}
			throw new ArgumentException("Object must be of type Date.", nameof(obj));
		}

		public bool Equals(Date other)
		{
			return !ReferenceEquals(other, null) && _value == other._value;
		}

		public override bool Equals(object obj)
		{
			// "as Date" yields null for a DateTime, so Equals returns false for a DateTime that
			// CompareTo ranks as 0.
			return Equals(obj as Date);
		}

		public override int GetHashCode()
		{
			return _value.GetHashCode();
		}

		public override string ToString()
		{
			return _value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		public string ToString(string format)
		{
			return _value.ToString(format, CultureInfo.InvariantCulture);
		}
	}
}
