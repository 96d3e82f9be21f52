/*
 * Base sink that writes pushed JSON events to the JsonWriter its subclass supplies, counting open
 * containers in _depth. StartJson opens the root object, and EndJson closes whatever is still open
 * and then flushes.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite
{
	public abstract class JsonSinkBase : IJsonSink
	{
		private int _depth;

		protected abstract JsonWriter Output { get; }

		public virtual void StartJson()
		{
			_depth = 0;
			StartObject();
		}

		public virtual void EndJson()
		{
			while (_depth > 0)
			{
				// WriteState tells whether the innermost open container is an array, so each
				// container is closed with the matching call, innermost first.
				if (Output.WriteState == WriteState.Array)
				{
					EndArray();
				}
				else
				{
					EndObject();
				}
			}
			Output.Flush();
		}

		public virtual void StartObject()
		{
			Output.WriteStartObject();
			_depth++;
		}

		public virtual void EndObject()
		{
			Output.WriteEndObject();
			_depth--;
		}

		public virtual void StartArray()
		{
			Output.WriteStartArray();
			_depth++;
		}

		public virtual void EndArray()
		{
			Output.WriteEndArray();
			_depth--;
		}

		public virtual void StartAttribute(string name)
		{
			Output.WritePropertyName(name);
		}

		public virtual void PutValue(object value)
		{
			if (value == null || value is DBNull)
			{
				Output.WriteNull();
				return;
			}

			// Scalars go straight to the writer and enums go by name, e.g. DayOfWeek.Monday
			// becomes "Monday". The IEnumerable exclusion sends collections on to the last step;
			// string is matched earlier.
			if (value is string || value is char || value is bool || value is DateTime || value is DateTimeOffset || value is Guid
				|| value is TimeSpan || value is Uri || value is Enum || (value is IConvertible && !(value is IEnumerable)))
			{
				Output.WriteValue(value is Enum ? value.ToString() : value);
				return;
			}

			// Other values are serialized with JsonObject's settings and converters, while a
			// JToken is written as it is.
			JToken token = value as JToken ?? JToken.FromObject(value, JsonObject.CreateSerializer());
			token.WriteTo(Output);
		}

		public void Flush()
		{
			Output.Flush();
		}
	}
}
