/*
 * A time of day that wraps a TimeSpan. Equality, ordering and hashing use the whole TimeSpan,
 * including days and sub-second ticks. Hour, Minute, Second and ToString show only the hours,
 * minutes and seconds parts. For example, 25:00:00 is stored as 1.01:00:00 and prints as
 * "01:00:00", yet it is not equal to a Time of 01:00:00.
 */
using System;
using System.Globalization;

namespace DataLayer
{
	[Serializable]
	public struct Time : IComparable<Time>, IEquatable<Time>
	{
		private readonly TimeSpan _value;

		public Time(int hour, int minute, int second)
		{
			// Out-of-range parts carry over instead of throwing; for example, 0:90:0 becomes
			// 1:30:00.
			_value = new TimeSpan(hour, minute, second);
		}

		public Time(TimeSpan value)
		{
			_value = value;
		}

		public int Hour
		{
			get { return _value.Hours; }
		}

		public int Minute
		{
			get { return _value.Minutes; }
		}

		public int Second
		{
			get { return _value.Seconds; }
		}

		public TimeSpan ToTimeSpan()
		{
			return _value;
		}

		/// <summary>
		/// Widening to TimeSpan is implicit, but narrowing from TimeSpan needs an explicit cast.
		/// </summary>
		public static implicit operator TimeSpan(Time time)
		{
			return time._value;
		}

		public static explicit operator Time(TimeSpan value)
		{
			return new Time(value);
		}

		public int CompareTo(Time other)
		{
			return _value.CompareTo(other._value);
		}

		public bool Equals(Time other)
		{
			return _value == other._value;
		}

		public override bool Equals(object obj)
		{
			return obj is Time && Equals((Time)obj);
		}

		public override int GetHashCode()
		{
			return _value.GetHashCode();
		}

		/// <summary>
		/// Days, fractions and the sign are not shown.
		/// </summary>
		public override string ToString()
		{
			return _value.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
		}
	}
}
