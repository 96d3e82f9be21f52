/*
 * Classifies each DBDataType into a private base kind by looking for substrings in its enum name,
 * and uses that kind to map types to canonical members, answer type questions and convert raw
 * values. Kind is the one classifier that the type questions and conversions go through, so the
 * order of its checks settles names that carry several markers. TryConvertValueToType does the
 * actual conversion and reports failure as an (ok, error) tuple, and ConvertValueToType turns such
 * a failure into a FormatException. ValuesEqual and ValuesEqualByDBDataType compare values after
 * turning DBNull into null. Where the two sides still have different runtime types,
 * PromoteToCommonType brings them to a common type first.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using MetaDataDefinition;

namespace DataLayer
{
	public static class DBDataTypeConversion
	{
		/// <summary>
		/// Every DBDataType collapses to one of these kinds; the public methods translate a kind
		/// back into DBDataType members or JavaScript type names.
		/// </summary>
		private enum BaseKind
		{
			String,
			Number,
			Integer,
			Boolean,
			DateTime,
			Date,
			Guid,
			Binary
		}

		/// <summary>
		/// Lower-cases the enum name so the substring checks match whatever casing the member name
		/// uses.
		/// </summary>
		private static string Name(DBDataType type)
		{
			return type.ToString().ToLowerInvariant();
		}

		/// <summary>
		/// True when name contains any of the parts; Contains is ordinal and case-sensitive here,
		/// so callers pass a lower-cased name and lower-case parts.
		/// </summary>
		private static bool Has(string name, params string[] parts)
		{
			foreach (string part in parts)
			{
				if (name.Contains(part))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Runs against the original name, not the lower-cased one: it matches "Int" or "INT"
		/// anywhere, a lower-case "int" not preceded by a letter, or one of the listed lower-case
		/// words. DBDataType.Integer matches through "Int".
		/// </summary>
		private static readonly Regex IntegerPattern = new Regex("Int|INT|(?<![A-Za-z])int|bigint|smallint|tinyint|AutoIncrement", RegexOptions.Compiled);

		/// <summary>
		/// The checks run in a fixed order and the first hit wins: string markers beat number
		/// markers, which beat integer, boolean, date/time, guid and binary markers, and a name
		/// with no marker falls back to String. For example, DBDataType.Decimal hits "decimal" and
		/// becomes Number before the integer pattern is tried, while DBDataType.Text matches
		/// nothing and becomes String.
		/// </summary>
		private static BaseKind Kind(DBDataType type)
		{
			string original = type.ToString();
			string name = original.ToLowerInvariant();
			if (Has(name, "phone", "timezone", "reference", "interation", "varchar"))
			{
				return BaseKind.String;
			}
			if (Has(name, "decimal", "number", "money", "currency", "double", "float", "percentage", "numeric"))
			{
				return BaseKind.Number;
			}
			if (IntegerPattern.IsMatch(original))
			{
				return BaseKind.Integer;
			}
			if (Has(name, "bool", "bit"))
			{
				return BaseKind.Boolean;
			}
			if (Has(name, "date", "time"))
			{
				// A name with "date" but no "time" is a pure date. Any other hit keeps the time
				// part, such as DBDataType.DateTime, whose name holds both, or a name with only
				// "time".
				return (name.Contains("date") && !name.Contains("time")) ? BaseKind.Date : BaseKind.DateTime;
			}
			if (Has(name, "guid"))
			{
				return BaseKind.Guid;
			}
			if (Has(name, "binary", "blob", "byte", "image"))
			{
				return BaseKind.Binary;
			}
			return BaseKind.String;
		}

		/// <summary>
		/// Maps a type to the canonical member of its kind, so callers can treat a type by what it
		/// is rather than by its exact member.
		/// </summary>
		public static DBDataType GetBaseDataType(DBDataType type)
		{
			switch (Kind(type))
			{
				case BaseKind.Number:
					return DBDataType.Decimal;
				case BaseKind.Integer:
					return DBDataType.Integer;
				case BaseKind.Boolean:
					return DBDataType.Boolean;
				case BaseKind.DateTime:
					return DBDataType.DateTime;
				case BaseKind.Date:
					return DBDataType.Date;
				case BaseKind.Guid:
					return DBDataType.Guid;
				case BaseKind.Binary:
					return DBDataType.Binary;
				default:
					// String kinds split by IsLongStringType: DBDataType.Text has the "text"
					// marker and stays Text, while DBDataType.String has none and stays String.
					return IsLongStringType(type) ? DBDataType.Text : DBDataType.String;
			}
		}

		public static bool IsStringType(DBDataType type)
		{
			return Kind(type) == BaseKind.String;
		}

		public static bool IsLongStringType(DBDataType type)
		{
			// Only types already classified as strings qualify, so a type of another kind is never
			// a long string, even if its name holds one of these words.
			return IsStringType(type) && Has(Name(type), "text", "memo", "clob", "json", "max", "rich", "html", "multipleline", "document");
		}

		public static bool IsLimitedStringType(DBDataType type)
		{
			return IsStringType(type) && !IsLongStringType(type);
		}

		public static bool IsNumberType(DBDataType type)
		{
			BaseKind kind = Kind(type);
			return kind == BaseKind.Number || kind == BaseKind.Integer;
		}

		public static bool IsBinaryType(DBDataType type)
		{
			return Kind(type) == BaseKind.Binary;
		}

		public static bool IsLargeData(DBDataType type)
		{
			return IsLongStringType(type) || IsBinaryType(type);
		}

		/// <summary>
		/// A Number kind with a positive scale maps to "float", and with scale zero or less to
		/// "number". Guid, binary and string kinds all end up as "string".
		/// </summary>
		public static string DBTypeToJavaScriptType(DBDataType type, int scale)
		{
			switch (Kind(type))
			{
				case BaseKind.Number:
					return scale > 0 ? "float" : "number";
				case BaseKind.Integer:
					return "int";
				case BaseKind.Boolean:
					return "boolean";
				case BaseKind.DateTime:
				case BaseKind.Date:
					return "date";
				default:
					return "string";
			}
		}

		/// <summary>
		/// Rewrites every line break as CRLF. Null and empty input come back unchanged.
		/// </summary>
		public static string HalfNormalizeCRLF(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			// The order matters: existing CRLF pairs collapse to LF and lone CRs become LF first,
			// so the final step does not double them. "a\rb\r\nc\n" becomes "a\r\nb\r\nc\r\n".
			return value.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
		}

		/// <summary>
		/// Date kinds keep only the day. Every other type is rebuilt from its parts down to whole
		/// seconds, which drops milliseconds and smaller ticks but keeps the DateTimeKind, so
		/// 10:15:30.750 becomes 10:15:30.
		/// </summary>
		public static object StandardizeDateTimeValue(DBDataType type, DateTime value)
		{
			if (Kind(type) == BaseKind.Date)
			{
				return value.Date;
			}
			return new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Kind);
		}

		/// <summary>
		/// Converts with no currency callback and no session context, so number strings keep any
		/// currency code and will fail to parse if one is present.
		/// </summary>
		public static object ConvertValueToTypeNoContext(DBDataType type, object value)
		{
			return ConvertValueToType(type, value, null, null);
		}

		/// <summary>
		/// Throws FormatException carrying the message from TryConvertValueToType; on success it
		/// returns the converted value, which is null for null, DBNull and blank inputs of
		/// non-string kinds.
		/// </summary>
		public static object ConvertValueToType(DBDataType type, object value, Func<string> currencyfn, ISessionContext context)
		{
			object result;
			var res = TryConvertValueToType(type, value, out result, currencyfn, context);
			if (!res.ok)
			{
				throw new FormatException(res.error);
			}
			return result;
		}

		/// <summary>
		/// Converts value to the .NET representation of the type's kind. Null and DBNull always
		/// succeed as null. On failure, result is reset to the original value and the tuple carries
		/// a message. Format, cast and overflow exceptions raised along the way are turned into
		/// that tuple.
		/// </summary>
		public static (bool ok, string error) TryConvertValueToType(DBDataType type, object value, out object result, Func<string> currencyfn = null, ISessionContext context = null)
		{
			result = value;
			if (value == null || value is DBNull)
			{
				result = null;
				return (true, null);
			}

			string text = value as string;
			try
			{
				switch (Kind(type))
				{
					case BaseKind.String:
						// Any value becomes invariant-culture text; DateTime uses the round-trip
						// "o" (ISO 8601) format so the time and kind survive as text.
						result = value is DateTime ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
						return (true, null);

					case BaseKind.Integer:
						// A blank string means no value here; only a string can take this path,
						// since a null value already returned above.
						if (text != null && string.IsNullOrWhiteSpace(text))
						{
							result = null;
							return (true, null);
						}
						if (value is bool)
						{
							result = (bool)value ? 1 : 0;
							return (true, null);
						}
						// Parsed as long, so values beyond int range still succeed, then narrowed
						// where possible: "42" becomes a boxed int 42, while "3000000000" stays a
						// long. NumberStyles.Any also accepts signs, thousands separators and
						// surrounding white space.
						long l = text != null ? long.Parse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture) : Convert.ToInt64(value, CultureInfo.InvariantCulture);
						result = (l >= int.MinValue && l <= int.MaxValue) ? (object)(int)l : l;
						return (true, null);

					case BaseKind.Number:
						// Strings are trimmed and have the currency code from currencyfn removed
						// before parsing, so "USD 12.50" with code "USD" gives 12.50m. Text that
						// is empty after stripping counts as no value.
						if (text != null)
						{
							text = StripCurrency(text.Trim(), currencyfn);
							if (text.Length == 0)
							{
								result = null;
								return (true, null);
							}
							result = decimal.Parse(text, NumberStyles.Any, CultureInfo.InvariantCulture);
							return (true, null);
						}
						if (value is bool)
						{
							result = (bool)value ? 1m : 0m;
							return (true, null);
						}
						// Numbers and other IConvertible values go through Convert.ToDecimal;
						// anything else is parsed from its ToString text.
						if (value is IConvertible)
						{
							result = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
							return (true, null);
						}
						result = decimal.Parse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture);
						return (true, null);

					case BaseKind.Boolean:
						if (value is bool)
						{
							return (true, null);
						}
						// After trimming, strings accept 1, true or yes and 0, false or no, the
						// words case-insensitively. Any other text fails with a message instead of
						// throwing.
						if (text != null)
						{
							string t = text.Trim();
							if (t.Length == 0)
							{
								result = null;
								return (true, null);
							}
							if (t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("yes", StringComparison.OrdinalIgnoreCase))
							{
								result = true;
								return (true, null);
							}
							if (t == "0" || t.Equals("false", StringComparison.OrdinalIgnoreCase) || t.Equals("no", StringComparison.OrdinalIgnoreCase))
							{
								result = false;
								return (true, null);
							}
							result = value;
							return (false, "Cannot convert '" + text + "' to " + type);
						}
						// Non-string values such as numbers go through Convert.ToBoolean, where
						// any non-zero number is true.
						result = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
						return (true, null);

					case BaseKind.Date:
					case BaseKind.DateTime:
						DateTime dt;
						// Date and DateTime inputs are taken as they are; a Date is assigned
						// through its conversion to DateTime.
						if (value is Date)
						{
							dt = (Date)value;
						}
						else if (value is DateTime)
						{
							dt = (DateTime)value;
						}
						else if (text != null)
						{
							if (string.IsNullOrWhiteSpace(text))
							{
								result = null;
								return (true, null);
							}
							// Text without an offset is taken as UTC and text with one is shifted
							// to UTC, then the kind is forced to Utc, so a parsed string always
							// yields a Utc DateTime.
							dt = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
							dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
						}
						else
						{
							dt = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
						}
						// The type is classified again here to decide whether the result is
						// wrapped in Date or returned as a DateTime.
						result = Kind(type) == BaseKind.Date ? (object)new Date(dt) : dt;
						return (true, null);

					case BaseKind.Guid:
						// Non-Guid values are formatted with ToString and passed to the Guid
						// constructor; malformed text throws FormatException, which the catch
						// below turns into a failed result.
						result = value is Guid ? (Guid)value : new Guid(value.ToString());
						return (true, null);

					case BaseKind.Binary:
						if (value is byte[])
						{
							return (true, null);
						}
						if (text != null)
						{
							// Strings are read as Base64; invalid Base64 throws FormatException,
							// which is caught below. Values that are neither byte arrays nor
							// strings fail.
							result = Convert.FromBase64String(text);
							return (true, null);
						}
						result = value;
						return (false, "Cannot convert value to " + type);
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
			{
				// Only format, cast and overflow exceptions become a failed result; any other
				// exception propagates to the caller.
				result = value;
				return (false, ex.Message);
			}

			return (true, null);
		}

		/// <summary>
		/// Treats DBNull as null: two nulls are equal, and one null is not equal to anything.
		/// Values of different types are promoted first, so int 1 and 1.0m both become decimal 1
		/// and compare equal, and the string "5" against int 5 is parsed into int 5.
		/// </summary>
		public static bool ValuesEqual(object a, object b, Func<string> currencyfn)
		{
			a = Normalize(a);
			b = Normalize(b);
			if (a == null || b == null)
			{
				return a == null && b == null;
			}
			if (a.Equals(b))
			{
				return true;
			}

			object pa = a, pb = b;
			PromoteToCommonType(ref pa, ref pb, null);
			if (pa is string && pb is string)
			{
				// Strings that still differ after promotion compare ordinally, so case and accents
				// matter.
				return string.Equals((string)pa, (string)pb, StringComparison.Ordinal);
			}
			return Equals(pa, pb);
		}

		/// <summary>
		/// Converts both sides to the column type first. If either conversion fails, it falls back
		/// to ValuesEqual on the raw values.
		/// </summary>
		public static bool ValuesEqualByDBDataType(object a, object b, DBDataType type, Func<string> currencyfn)
		{
			object ca, cb;
			if (!TryConvertValueToType(type, Normalize(a), out ca, currencyfn).ok || !TryConvertValueToType(type, Normalize(b), out cb, currencyfn).ok)
			{
				return ValuesEqual(a, b, currencyfn);
			}
			if (IsStringType(type))
			{
				// For string types, null and an empty string compare equal: null converts to null
				// and "" stays "", and ?? turns both into empty before the ordinal comparison.
				return string.Equals((string)ca ?? string.Empty, (string)cb ?? string.Empty, StringComparison.Ordinal);
			}
			return ValuesEqual(ca, cb, currencyfn);
		}

		/// <summary>
		/// Changes the side or sides needed so that two values of different runtime types become
		/// comparable. Nulls, values that already share a type, and pairs matched by none of the
		/// rules below are left as they are.
		/// </summary>
		public static void PromoteToCommonType(ref object a, ref object b, ISessionContext context)
		{
			if (a == null || b == null || a.GetType() == b.GetType())
			{
				return;
			}

			// A Date against a DateTime is turned into a DateTime, so the two compare on the same
			// type.
			if (a is Date && b is DateTime)
			{
				a = (DateTime)(Date)a;
				return;
			}
			if (b is Date && a is DateTime)
			{
				b = (DateTime)(Date)b;
				return;
			}

			// Two numbers become double when either one is a float or double, and decimal
			// otherwise. So a long and an int both become decimal, while an int and a double both
			// become double.
			if (IsNumeric(a) && IsNumeric(b))
			{
				if (a is double || a is float || b is double || b is float)
				{
					a = Convert.ToDouble(a, CultureInfo.InvariantCulture);
					b = Convert.ToDouble(b, CultureInfo.InvariantCulture);
				}
				else
				{
					a = Convert.ToDecimal(a, CultureInfo.InvariantCulture);
					b = Convert.ToDecimal(b, CultureInfo.InvariantCulture);
				}
				return;
			}

			// A string against a non-string is parsed into the other side's type. When parsing
			// fails, the other side is formatted as invariant text, so the comparison becomes a
			// string comparison.
			if (a is string && !(b is string))
			{
				object converted;
				if (TryConvertFromString((string)a, b.GetType(), out converted))
				{
					a = converted;
				}
				else
				{
					b = Convert.ToString(b, CultureInfo.InvariantCulture);
				}
				return;
			}
			if (b is string && !(a is string))
			{
				object converted;
				if (TryConvertFromString((string)b, a.GetType(), out converted))
				{
					b = converted;
				}
				else
				{
					a = Convert.ToString(a, CultureInfo.InvariantCulture);
				}
			}
		}

		private static object Normalize(object value)
		{
			return value is DBNull ? null : value;
		}

		private static bool IsNumeric(object value)
		{
			return value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint
				|| value is long || value is ulong || value is float || value is double || value is decimal;
		}

		private static bool IsNumericType(Type type)
		{
			return type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) || type == typeof(int) || type == typeof(uint)
				|| type == typeof(long) || type == typeof(ulong) || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
		}

		/// <summary>
		/// Numbers are parsed as decimal and then changed to the target type; Convert.ChangeType
		/// throws OverflowException when the value does not fit, for example "300" into byte.
		/// Booleans use bool.TryParse, which accepts only true or false text, unlike the yes, no, 1
		/// and 0 handling in TryConvertValueToType. Targets other than numbers, bool, DateTime and
		/// Guid return false.
		/// </summary>
		private static bool TryConvertFromString(string text, Type target, out object result)
		{
			result = null;
			if (IsNumericType(target))
			{
				decimal d;
				if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
				{
					result = Convert.ChangeType(d, target, CultureInfo.InvariantCulture);
					return true;
				}
				return false;
			}
			if (target == typeof(bool))
			{
				bool b;
				if (bool.TryParse(text, out b))
				{
					result = b;
					return true;
				}
				return false;
			}
			if (target == typeof(DateTime))
			{
				DateTime dt;
				// Uses the same UTC assumptions as the string branch of TryConvertValueToType.
				if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
				{
					result = dt;
					return true;
				}
				return false;
			}
			if (target == typeof(Guid))
			{
				Guid g;
				if (Guid.TryParse(text, out g))
				{
					result = g;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Removes every occurrence of the code returned by currencyfn and trims again. A null
		/// callback, or a null or empty code, leaves the text as it is. The callback runs once per
		/// call.
		/// </summary>
		private static string StripCurrency(string text, Func<string> currencyfn)
		{
			if (currencyfn != null)
			{
				string code = currencyfn();
				if (!string.IsNullOrEmpty(code))
				{
					text = text.Replace(code, string.Empty).Trim();
				}
			}
			return text;
		}
	}
}
