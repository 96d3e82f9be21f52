// Stands in for SQL Server's parameter collection (SqlParameterCollection): holds SQL Server's own parameters
// (SqlParameter, which the data layer's command formatter reads); names match with or without '@'.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace SqlServerStandIn
{
	public sealed class StandInParameterCollection : DbParameterCollection
	{
		private readonly List<SqlParameter> _items = new List<SqlParameter>();

		internal IEnumerable<SqlParameter> Items => _items;

		public override int Count => _items.Count;

		public override object SyncRoot => ((ICollection)_items).SyncRoot;

		private static string Bare(string name)
		{
			return (name ?? "").TrimStart('@', ':');
		}

		public override int Add(object value)
		{
			_items.Add((SqlParameter)value);
			return _items.Count - 1;
		}

		/// <summary>
		/// A null value is stored as DBNull.Value, unlike SqlParameterCollection.AddWithValue,
		/// which keeps null.
		/// </summary>
		public SqlParameter AddWithValue(string name, object value)
		{
			var p = new SqlParameter(name, value ?? DBNull.Value);
			_items.Add(p);
			return p;
		}

		public override void AddRange(Array values)
		{
			foreach (var v in values)
				Add(v);
		}

		public override void Clear()
		{
			_items.Clear();
		}

		public override bool Contains(object value)
		{
			return _items.Contains(value as SqlParameter);
		}

		public override bool Contains(string value)
		{
			return IndexOf(value) >= 0;
		}

		public override void CopyTo(Array array, int index)
		{
			((ICollection)_items).CopyTo(array, index);
		}

		public override IEnumerator GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		public override int IndexOf(object value)
		{
			return _items.IndexOf(value as SqlParameter);
		}

		public override int IndexOf(string parameterName)
		{
			string bare = Bare(parameterName);
			return _items.FindIndex(p => string.Equals(Bare(p.ParameterName), bare, StringComparison.OrdinalIgnoreCase));
		}

		public override void Insert(int index, object value)
		{
			_items.Insert(index, (SqlParameter)value);
		}

		public override void Remove(object value)
		{
			_items.Remove(value as SqlParameter);
		}

		public override void RemoveAt(int index)
		{
			_items.RemoveAt(index);
		}

		/// <summary>
		/// An unknown name is ignored, unlike SqlParameterCollection, which throws
		/// IndexOutOfRangeException.
		/// </summary>
		public override void RemoveAt(string parameterName)
		{
			int i = IndexOf(parameterName);
			if (i >= 0)
				_items.RemoveAt(i);
		}

		protected override DbParameter GetParameter(int index)
		{
			return _items[index];
		}

		protected override DbParameter GetParameter(string parameterName)
		{
			int i = IndexOf(parameterName);
			if (i < 0)
				throw new IndexOutOfRangeException("Parameter not found: " + parameterName);
			return _items[i];
		}

		protected override void SetParameter(int index, DbParameter value)
		{
			_items[index] = (SqlParameter)value;
		}

		/// <summary>
		/// An unknown name appends the parameter, where SqlParameterCollection throws
		/// IndexOutOfRangeException.
		/// </summary>
		protected override void SetParameter(string parameterName, DbParameter value)
		{
			int i = IndexOf(parameterName);
			if (i < 0)
				_items.Add((SqlParameter)value);
			else
				_items[i] = (SqlParameter)value;
		}
	}
}
