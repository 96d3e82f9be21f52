// Stands in for SQL Server's data reader (SqlDataReader) over Npgsql's: the typed getters read as the data layer
// calls them on SQL Server's types (GetBoolean on boolean and on 0/1 numbers, GetGuid on uuid or string, GetInt32 on
// any integer, GetString on citext and other values), and errors while reading become SqlExceptions.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Npgsql;

namespace SqlServerStandIn
{
	public sealed class StandInDataReader : DbDataReader
	{
		private readonly NpgsqlDataReader _inner;

		internal StandInDataReader(NpgsqlDataReader inner)
		{
			_inner = inner;
		}

		public override int Depth => _inner.Depth;

		public override int FieldCount => _inner.FieldCount;

		public override bool HasRows => _inner.HasRows;

		public override bool IsClosed => _inner.IsClosed;

		public override int RecordsAffected => _inner.RecordsAffected;

		public override object this[int ordinal] => GetValue(ordinal);

		public override object this[string name] => GetValue(GetOrdinal(name));

		public override bool Read()
		{
			try
			{
				return _inner.Read();
			}
			catch (NpgsqlException ex)
			{
				throw StandInErrors.Translate(ex);
			}
		}

		public override bool NextResult()
		{
			try
			{
				return _inner.NextResult();
			}
			catch (NpgsqlException ex)
			{
				throw StandInErrors.Translate(ex);
			}
		}

		public override void Close()
		{
			_inner.Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_inner.Dispose();
			base.Dispose(disposing);
		}

		public override DataTable GetSchemaTable()
		{
			return _inner.GetSchemaTable();
		}

		public override string GetName(int ordinal)
		{
			return _inner.GetName(ordinal);
		}

		public override int GetOrdinal(string name)
		{
			return _inner.GetOrdinal(name);
		}

		public override string GetDataTypeName(int ordinal)
		{
			return _inner.GetDataTypeName(ordinal);
		}

		public override Type GetFieldType(int ordinal)
		{
			return _inner.GetFieldType(ordinal);
		}

		public override bool IsDBNull(int ordinal)
		{
			return _inner.IsDBNull(ordinal);
		}

		public override object GetValue(int ordinal)
		{
			return _inner.GetValue(ordinal);
		}

		public override int GetValues(object[] values)
		{
			int count = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < count; i++)
				values[i] = GetValue(i);
			return count;
		}

		private object Value(int ordinal)
		{
			object v = _inner.GetValue(ordinal);
			if (v is DBNull)
				throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
			return v;
		}

		public override bool GetBoolean(int ordinal)
		{
			object v = Value(ordinal);
			if (v is bool b)
				return b;
			if (v is string s)
				return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
			return Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0;
		}

		public override byte GetByte(int ordinal)
		{
			return Convert.ToByte(Value(ordinal), CultureInfo.InvariantCulture);
		}

		public override short GetInt16(int ordinal)
		{
			return Convert.ToInt16(Value(ordinal), CultureInfo.InvariantCulture);
		}

		public override int GetInt32(int ordinal)
		{
			return Convert.ToInt32(Value(ordinal), CultureInfo.InvariantCulture);
		}

		public override long GetInt64(int ordinal)
		{
			return Convert.ToInt64(Value(ordinal), CultureInfo.InvariantCulture);
		}

		public override decimal GetDecimal(int ordinal)
		{
			return Convert.ToDecimal(Value(ordinal), CultureInfo.InvariantCulture);
		}

		public override double GetDouble(int ordinal)
		{
			return Convert.ToDouble(Value(ordinal), CultureInfo.InvariantCulture);
		}

		public override float GetFloat(int ordinal)
		{
			return Convert.ToSingle(Value(ordinal), CultureInfo.InvariantCulture);
		}

		public override string GetString(int ordinal)
		{
			object v = Value(ordinal);
			if (v is string s)
				return s;
			if (v is Guid g)
				return g.ToString("D").ToUpperInvariant();
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		public override char GetChar(int ordinal)
		{
			object v = Value(ordinal);
			return v is string s ? s[0] : Convert.ToChar(v, CultureInfo.InvariantCulture);
		}

		public override Guid GetGuid(int ordinal)
		{
			object v = Value(ordinal);
			return v is Guid g ? g : Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture));
		}

		public override DateTime GetDateTime(int ordinal)
		{
			object v = Value(ordinal);
			if (v is DateTime d)
				return d;
			if (v is DateTimeOffset dto)
				return dto.UtcDateTime;
			return Convert.ToDateTime(v, CultureInfo.InvariantCulture);
		}

		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			return _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
		}

		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
		{
			string s = GetString(ordinal);
			if (buffer == null)
				return s.Length;
			int count = (int)Math.Max(0, Math.Min(length, s.Length - dataOffset));
			s.CopyTo((int)dataOffset, buffer, bufferOffset, count);
			return count;
		}

		public override T GetFieldValue<T>(int ordinal)
		{
			object v = _inner.GetValue(ordinal);
			if (v is T t)
				return t;
			var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (v is DBNull)
				return default(T);
			if (type == typeof(bool))
				return (T)(object)GetBoolean(ordinal);
			if (type == typeof(Guid))
				return (T)(object)GetGuid(ordinal);
			return (T)Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
		}

		public override IEnumerator GetEnumerator()
		{
			return new DbEnumerator(this, true);
		}
	}
}
