// Stands in for System.DateOnly of the Portable.System.DateTimeOnly package (see the .csproj): a calendar date.
namespace System
{
	public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>
	{
		private readonly int _dayNumber;

		public DateOnly(int year, int month, int day)
		{
			_dayNumber = (int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay);
		}

		private DateOnly(int dayNumber)
		{
			_dayNumber = dayNumber;
		}

		public int Year => ToDateTime().Year;
		public int Month => ToDateTime().Month;
		public int Day => ToDateTime().Day;
		public int DayNumber => _dayNumber;

		public static DateOnly FromDateTime(DateTime dateTime) => new DateOnly((int)(dateTime.Ticks / TimeSpan.TicksPerDay));

		/// <summary>
		/// Days past 9999-12-31 or before 0001-01-01 are not checked here, unlike System.DateOnly,
		/// whose AddDays throws ArgumentOutOfRangeException.
		/// </summary>
		public DateOnly AddDays(int value) => new DateOnly(_dayNumber + value);
		public DateOnly AddMonths(int value) => FromDateTime(ToDateTime().AddMonths(value));
		public DateOnly AddYears(int value) => FromDateTime(ToDateTime().AddYears(value));

		public DateTime ToDateTime() => new DateTime(_dayNumber * TimeSpan.TicksPerDay);

		public string ToString(string format, IFormatProvider provider) => ToDateTime().ToString(format ?? "d", provider);
		public override string ToString() => ToString("d", null);

		public int CompareTo(DateOnly other) => _dayNumber.CompareTo(other._dayNumber);
		public bool Equals(DateOnly other) => _dayNumber == other._dayNumber;
		public override bool Equals(object obj) => obj is DateOnly other && Equals(other);
		public override int GetHashCode() => _dayNumber;
		public static bool operator ==(DateOnly left, DateOnly right) => left._dayNumber == right._dayNumber;
		public static bool operator !=(DateOnly left, DateOnly right) => left._dayNumber != right._dayNumber;
	}
}
