/*
 * Tests enum flags on values widened to unsigned 64 bits; a zero flag matches only a zero value,
 * and value 3 with flag 2 gives true.
 */
using System;

namespace DataLayer
{
	public static class EnumExtensions
	{
		public static bool IsFlagSet<T>(this T value, T flag)
			where T : struct, Enum
		{
			ulong flagBits = Convert.ToUInt64(flag);
			ulong valueBits = Convert.ToUInt64(value);
			return flagBits == 0 ? valueBits == 0 : (valueBits & flagBits) == flagBits;
		}
	}
}
