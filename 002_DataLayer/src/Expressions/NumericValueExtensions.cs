/*
 * Sorts a boxed number by its CLR type into exactly one of three nullable outputs, a long, a
 * double or a decimal, so callers can handle numbers of mixed types through three paths. The
 * return value says whether any output was set; null input and non-numeric types return false with
 * all three outputs null.
 */
using System;

namespace DataLayer.Expressions
{
    public static class NumericValueExtensions
    {
        public static bool GetNumericValue(this object value, Type valueType, out long? int64Value, out double? float64Value, out decimal? decimalValue)
        {
            int64Value = null;
            float64Value = null;
            decimalValue = null;
            if (value == null)
                return false;
            // An explicit valueType overrides the runtime type. The ulong and decimal unboxing
            // casts below then need the boxed value to actually be of that type.
            var type = valueType ?? value.GetType();
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(sbyte)
                || type == typeof(ushort) || type == typeof(uint))
            {
                int64Value = Convert.ToInt64(value);
                return true;
            }
            if (type == typeof(ulong))
            {
                var unsigned = (ulong)value;
                // A ulong above long.MaxValue, e.g. 18446744073709551615, would overflow a long,
                // so it goes to decimalValue, which holds every ulong exactly.
                if (unsigned <= long.MaxValue)
                    int64Value = (long)unsigned;
                else
                    decimalValue = unsigned;
                return true;
            }
            if (type == typeof(double) || type == typeof(float))
            {
                float64Value = Convert.ToDouble(value);
                return true;
            }
            if (type == typeof(decimal))
            {
                decimalValue = (decimal)value;
                return true;
            }
            return false;
        }
    }
}
