// Stands in for System.TimeOnly of the Portable.System.DateTimeOnly package (see the .csproj): a time of day.
namespace System
{
	public readonly struct TimeOnly : IComparable<TimeOnly>, IEquatable<TimeOnly>
	{
		private readonly long _ticks;

		/// <summary>
		/// Hours past 23, or minutes or seconds past 59, are not rejected here, unlike
		/// System.TimeOnly, which throws ArgumentOutOfRangeException.
		/// </summary>
		public TimeOnly(int hour, int minute, int second)
		{
			_ticks = new TimeSpan(hour, minute, second).Ticks;
		}

		private TimeOnly(long ticks)
		{
			_ticks = ticks;
		}

		public static TimeOnly MinValue => new TimeOnly(0L);

		public int Hour => new TimeSpan(_ticks).Hours;
		public int Minute => new TimeSpan(_ticks).Minutes;
		public int Second => new TimeSpan(_ticks).Seconds;
		public long Ticks => _ticks;

		public static TimeOnly FromDateTime(DateTime dateTime) => new TimeOnly(dateTime.TimeOfDay.Ticks);

		public TimeSpan ToTimeSpan() => new TimeSpan(_ticks);
		public override string ToString() => new DateTime(_ticks).ToString("t");

		public int CompareTo(TimeOnly other) => _ticks.CompareTo(other._ticks);
		public bool Equals(TimeOnly other) => _ticks == other._ticks;
		public override bool Equals(object obj) => obj is TimeOnly other && Equals(other);
		public override int GetHashCode() => _ticks.GetHashCode();
		public static bool operator ==(TimeOnly left, TimeOnly right) => left._ticks == right._ticks;
		public static bool operator !=(TimeOnly left, TimeOnly right) => left._ticks != right._ticks;
	}
}
