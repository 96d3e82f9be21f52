// Stands in for SQL Server's data reader (SqlDataReader) over Npgsql's: the typed getters read as the data layer
// calls them on SQL Server's types (GetBoolean on boolean and on 0/1 numbers, GetGuid on uuid or string, GetInt32 on
// any integer, GetString on citext and other values), and errors while reading become SqlExceptions. When another
// command runs on its connection, it reads its remaining rows into memory and goes on from there (Buffer). A column of
// the tinyint domain (01-compat.sql; PostgreSQL sends its base type, smallint) is read as System.Byte, as SQL Server's tinyint.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using Npgsql;
using Npgsql.BackendMessages;

namespace SqlServerStandIn
{
	public sealed class StandInDataReader : DbDataReader
	{
		private readonly NpgsqlDataReader _inner;
		private bool _onRow;
		private List<ResultSet> _sets;
		private int _set;
		private int _row;
		private bool _closed;
		private int _recordsAffected;
		private readonly HashSet<long> _tinyintColumns;
		private bool[] _tinyint;

		// the tinyint columns (table OID * 65536 + attribute number) of each database, read again after the stand-in ran DDL
		private static readonly ConcurrentDictionary<string, HashSet<long>> TinyintColumns = new ConcurrentDictionary<string, HashSet<long>>();
		// the fields of the result's RowDescription (table OID and attribute number of each column), which Npgsql keeps internal
		private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		private static readonly FieldInfo RowDescriptionField = typeof(NpgsqlDataReader).GetField("RowDescription", Members);
		private static readonly PropertyInfo FieldsProperty = RowDescriptionField.FieldType.GetProperty("Fields", Members);
		private static readonly PropertyInfo TableOidProperty = typeof(FieldDescription).GetProperty("TableOID", Members);
		private static readonly PropertyInfo AttnumProperty = typeof(FieldDescription).GetProperty("ColumnAttributeNumber", Members);

		private sealed class ResultSet
		{
			public string[] Names;
			public Type[] Types;
			public string[] TypeNames;
			public DataTable Schema;
			public readonly List<object[]> Rows = new List<object[]>();
		}

		internal StandInDataReader(NpgsqlDataReader inner, NpgsqlConnection connection)
		{
			_inner = inner;
			TinyintColumns.TryGetValue(DatabaseKey(connection), out _tinyintColumns);
			_tinyint = TinyintFields();
		}

		private static string DatabaseKey(NpgsqlConnection connection)
		{
			return connection.Host + ":" + connection.Port + "/" + connection.Database;
		}

		/// <summary>Reads the database's tinyint columns, unless known.</summary>
		internal static void ReadTinyintColumns(NpgsqlConnection connection, NpgsqlTransaction transaction)
		{
			string key = DatabaseKey(connection);
			if (TinyintColumns.ContainsKey(key))
				return;
			var columns = new HashSet<long>();
			using (var cmd = new NpgsqlCommand("SELECT attrelid::bigint * 65536 + attnum FROM pg_attribute WHERE atttypid = to_regtype('tinyint') AND NOT attisdropped", connection, transaction))
			using (var reader = cmd.ExecuteReader())
				while (reader.Read())
					columns.Add(reader.GetInt64(0));
			TinyintColumns[key] = columns;
		}

		/// <summary>Forgets the database's tinyint columns (after DDL), to be read again.</summary>
		internal static void ForgetTinyintColumns(NpgsqlConnection connection)
		{
			TinyintColumns.TryRemove(DatabaseKey(connection), out _);
		}

		/// <summary>Which columns of the current result are of the tinyint domain (null: none).</summary>
		private bool[] TinyintFields()
		{
			if (_tinyintColumns == null || _tinyintColumns.Count == 0)
				return null;
			bool[] result = null;
			List<FieldDescription> fields = null;
			for (int i = 0; i < _inner.FieldCount; i++)
			{
				if (_inner.GetDataTypeOID(i) != 21)
					continue;
				fields = fields ?? (List<FieldDescription>)FieldsProperty.GetValue(RowDescriptionField.GetValue(_inner));
				if (_tinyintColumns.Contains((uint)TableOidProperty.GetValue(fields[i]) * 65536L + (short)AttnumProperty.GetValue(fields[i])))
					(result = result ?? new bool[_inner.FieldCount])[i] = true;
			}
			return result;
		}

		private object InnerValue(int ordinal)
		{
			object v = _inner.GetValue(ordinal);
			return _tinyint != null && _tinyint[ordinal] && v is short s ? (object)(byte)s : v;
		}

		/// <summary>Reads the rest of the results (the current row first) into memory and closes the PostgreSQL reader.</summary>
		internal void Buffer()
		{
			if (_sets != null)
				return;
			var sets = new List<ResultSet>();
			bool first = true;
			do
			{
				if (!first)
					_tinyint = TinyintFields();
				var set = new ResultSet
				{
					Names = new string[_inner.FieldCount], Types = new Type[_inner.FieldCount], TypeNames = new string[_inner.FieldCount],
					Schema = _inner.FieldCount > 0 ? _inner.GetSchemaTable() : null
				};
				for (int i = 0; i < _inner.FieldCount; i++)
				{
					set.Names[i] = _inner.GetName(i);
					set.Types[i] = _tinyint != null && _tinyint[i] ? typeof(byte) : _inner.GetFieldType(i);
					set.TypeNames[i] = _inner.GetDataTypeName(i);
				}
				if (first && _onRow)
					set.Rows.Add(CurrentValues());
				while (_inner.Read())
					set.Rows.Add(CurrentValues());
				sets.Add(set);
				first = false;
			}
			while (_inner.NextResult());
			_recordsAffected = _inner.RecordsAffected;
			_inner.Close();
			_sets = sets;
			_set = 0;
			_row = _onRow ? 0 : -1;
		}

		private object[] CurrentValues()
		{
			var values = new object[_inner.FieldCount];
			for (int i = 0; i < values.Length; i++)
				values[i] = InnerValue(i);
			return values;
		}

		private ResultSet Set => _sets[_set];

		private object Raw(int ordinal)
		{
			if (_sets == null)
				return InnerValue(ordinal);
			if (_row < 0 || _row >= Set.Rows.Count)
				throw new InvalidOperationException("No data exists for the row/column.");
			return Set.Rows[_row][ordinal];
		}

		public override int Depth => _sets == null ? _inner.Depth : 0;

		public override int FieldCount => _sets == null ? _inner.FieldCount : Set.Names.Length;

		public override bool HasRows => _sets == null ? _inner.HasRows : Set.Rows.Count > 0;

		public override bool IsClosed => _sets == null ? _inner.IsClosed : _closed;

		public override int RecordsAffected => _sets == null ? _inner.RecordsAffected : _recordsAffected;

		public override object this[int ordinal] => GetValue(ordinal);

		public override object this[string name] => GetValue(GetOrdinal(name));

		public override bool Read()
		{
			if (_sets != null)
				return ++_row < Set.Rows.Count;
			try
			{
				return _onRow = _inner.Read();
			}
			catch (NpgsqlException ex)
			{
				throw StandInErrors.Translate(ex);
			}
		}

		public override bool NextResult()
		{
			if (_sets != null)
			{
				_row = -1;
				if (_set + 1 >= _sets.Count)
					return false;
				_set++;
				return true;
			}
			_onRow = false;
			try
			{
				bool next = _inner.NextResult();
				_tinyint = next ? TinyintFields() : null;
				return next;
			}
			catch (NpgsqlException ex)
			{
				throw StandInErrors.Translate(ex);
			}
		}

		public override void Close()
		{
			_closed = true;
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
			return _sets == null ? _inner.GetSchemaTable() : Set.Schema;
		}

		public override string GetName(int ordinal)
		{
			return _sets == null ? _inner.GetName(ordinal) : Set.Names[ordinal];
		}

		public override int GetOrdinal(string name)
		{
			if (_sets == null)
				return _inner.GetOrdinal(name);
			int index = Array.FindIndex(Set.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
				throw new IndexOutOfRangeException(name);
			return index;
		}

		public override string GetDataTypeName(int ordinal)
		{
			return _sets == null ? _inner.GetDataTypeName(ordinal) : Set.TypeNames[ordinal];
		}

		public override Type GetFieldType(int ordinal)
		{
			return _sets != null ? Set.Types[ordinal] : _tinyint != null && _tinyint[ordinal] ? typeof(byte) : _inner.GetFieldType(ordinal);
		}

		public override bool IsDBNull(int ordinal)
		{
			return _sets == null ? _inner.IsDBNull(ordinal) : Raw(ordinal) is DBNull;
		}

		public override object GetValue(int ordinal)
		{
			return Raw(ordinal);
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
			object v = Raw(ordinal);
			// A NULL read by a typed getter throws InvalidCastException here, where SqlDataReader
			// throws SqlNullValueException with this message.
			if (v is DBNull)
				throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
			return v;
		}

		public override bool GetBoolean(int ordinal)
		{
			object v = Value(ordinal);
			if (v is bool b)
				return b;
			// The strings "1" and "true" and any non-zero number read as true, where
			// SqlDataReader.GetBoolean throws InvalidCastException on a column that is not bit.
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

		/// <summary>
		/// This and the other numeric getters convert whatever value the column holds, where
		/// SqlDataReader throws InvalidCastException unless the column's type matches the getter.
		/// </summary>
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
			// A string gives its first character; SqlDataReader.GetChar throws
			// NotSupportedException whatever the column.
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
			// A DateTimeOffset gives its UTC time, where SqlDataReader.GetDateTime throws
			// InvalidCastException on a datetimeoffset column.
			if (v is DateTimeOffset dto)
				return dto.UtcDateTime;
			return Convert.ToDateTime(v, CultureInfo.InvariantCulture);
		}

		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			if (_sets == null)
				return _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
			var bytes = (byte[])Value(ordinal);
			if (buffer == null)
				return bytes.Length;
			int count = (int)Math.Max(0, Math.Min(length, bytes.Length - dataOffset));
			Array.Copy(bytes, dataOffset, buffer, bufferOffset, count);
			return count;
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
			object v = Raw(ordinal);
			if (v is T t)
				return t;
			var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			// NULL gives default(T) here, where SqlDataReader.GetFieldValue<T> throws
			// SqlNullValueException for a value type such as int.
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
