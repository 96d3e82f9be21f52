/*
 * Json.NET converter for DateTime and nullable DateTime that reads several encodings and writes
 * one. ReadJson dispatches on token type: native dates and parsed strings become UTC, while
 * integers and /Date(...)/ strings count milliseconds from the Unix epoch. Null or blank input
 * gives null for the nullable type and default(DateTime) otherwise, and WriteJson emits a UTC
 * millisecond string ending in Z, or JSON null.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace JsonReadWrite.Converters
{
	public class DateTimeConverter : JsonConverter
	{
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			switch (reader.TokenType)
			{
				case JsonToken.Null:
					if (objectType == typeof(DateTime?))
					{
						return null;
					}
					return default(DateTime);
				case JsonToken.Date:
					return ToUtc((DateTime)reader.Value);
				case JsonToken.Integer:
					// Integers are epoch milliseconds, so 86400000 reads as one day after the
					// epoch.
					return Epoch.AddMilliseconds(Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture));
				case JsonToken.String:
					return Parse((string)reader.Value, objectType);
				default:
					throw new JsonSerializationException("Unexpected token " + reader.TokenType + " when parsing a date.");
			}
		}

		public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (value == null)
			{
				writer.WriteNull();
				return;
			}
			writer.WriteValue(ToUtc((DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
		}

		private static object Parse(string text, Type objectType)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				if (objectType == typeof(DateTime?))
				{
					return null;
				}
				return default(DateTime);
			}

			string trimmed = text.Trim();
			if (trimmed.StartsWith("/Date(", StringComparison.Ordinal) || trimmed.StartsWith("\\/Date(", StringComparison.Ordinal))
			{
				int start = trimmed.IndexOf('(') + 1;
				int end = trimmed.IndexOf(')', start);
				string ticks = trimmed.Substring(start, end - start);
				// Searching from index 1 keeps the leading minus of a pre-epoch value; a later
				// sign starts an offset that is dropped, so /Date(1000+0100)/ gives 1000 ms after
				// the epoch.
				int offset = ticks.IndexOfAny(new[] { '+', '-' }, 1);
				if (offset > 0)
				{
					ticks = ticks.Substring(0, offset);
				}
				return Epoch.AddMilliseconds(long.Parse(ticks, CultureInfo.InvariantCulture));
			}

			// Other strings are parsed with the invariant culture; text without a zone is taken as
			// UTC and the result is converted to UTC.
			return DateTime.Parse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}

		/// <summary>
		/// Unspecified kinds are relabelled as UTC without shifting the clock value; only Local
		/// values are converted.
		/// </summary>
		private static DateTime ToUtc(DateTime value)
		{
			if (value.Kind == DateTimeKind.Local)
			{
				return value.ToUniversalTime();
			}
			return DateTime.SpecifyKind(value, DateTimeKind.Utc);
		}
	}
}
