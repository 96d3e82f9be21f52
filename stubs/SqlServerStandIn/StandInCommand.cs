// Stands in for SQL Server's command (SqlCommand): translates its T-SQL to PostgreSQL when it runs (TSqlTranslator),
// hands the parameters over in the tenant database's types, reads through StandInDataReader and raises PostgreSQL
// errors as the SqlException that SQL Server would raise. Inside a transaction a failed statement leaves the transaction
// usable, as in SQL Server (a savepoint around the statement; a reader reads its rows within it). The command timeout is the server's
// statement_timeout, so that a timeout cancels the statement and leaves the connection usable. CREATE, ALTER and DROP FULLTEXT
// INDEX keep the database's full-text indexes in its catalog table (tsql_fulltext_index).
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
	public sealed class StandInCommand : DbCommand
	{
		private readonly StandInParameterCollection _parameters = new StandInParameterCollection();
		private StandInConnection _connection;
		private StandInTransaction _transaction;

		public override string CommandText { get; set; }

		public override int CommandTimeout { get; set; } = 30;

		public override CommandType CommandType { get; set; } = CommandType.Text;

		public override bool DesignTimeVisible { get; set; }

		public override UpdateRowSource UpdatedRowSource { get; set; }

		protected override DbConnection DbConnection
		{
			get => _connection;
			set => _connection = (StandInConnection)value;
		}

		protected override DbParameterCollection DbParameterCollection => _parameters;

		protected override DbTransaction DbTransaction
		{
			get => _transaction;
			set => _transaction = (StandInTransaction)value;
		}

		public new StandInParameterCollection Parameters => _parameters;

		public override void Cancel()
		{
			// the data layer cancels every command it disposes; a statement that has finished needs nothing
		}

		public override void Prepare()
		{
		}

		protected override DbParameter CreateDbParameter()
		{
			return new SqlParameter();
		}

		public override int ExecuteNonQuery()
		{
			return Run(cmd => cmd.ExecuteNonQuery());
		}

		public override object ExecuteScalar()
		{
			return Run(cmd =>
			{
				using (var reader = new StandInDataReader(cmd.ExecuteReader(), cmd.Connection))
				{
					return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
				}
			});
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return Run(cmd =>
			{
				var reader = new StandInDataReader(cmd.ExecuteReader(behavior), cmd.Connection);
				if (cmd.Transaction != null)
				{
					try
					{
						reader.Buffer();
					}
					catch
					{
						reader.Dispose();
						throw;
					}
				}
				return _connection.ActiveReader = reader;
			});
		}

		private static readonly System.Text.RegularExpressions.Regex AlterTable = new System.Text.RegularExpressions.Regex(@"^\s*alter\s+table\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		private static readonly System.Text.RegularExpressions.Regex FullTextIndex = new System.Text.RegularExpressions.Regex(@"^\s*(create|alter|drop)\s+fulltext\s+index\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

		private static readonly System.Text.RegularExpressions.Regex Ddl = new System.Text.RegularExpressions.Regex(@"\b(create|alter|drop)\s+(\w+\s+){0,2}(table|view|domain)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

		private T Run<T>(Func<NpgsqlCommand, T> execute)
		{
			if (_connection == null)
				throw new InvalidOperationException("The command has no connection.");
			var translated = CommandType == CommandType.StoredProcedure
				? new TranslatedSql(CommandText, new string[0])
				: TSqlTranslator.Translate(CommandText);
			var transaction = _transaction != null && _transaction.Connection != null ? _transaction
				: _connection.Transaction != null && _connection.Transaction.Connection != null ? _connection.Transaction : null;
			bool inTransaction = transaction != null;
			_connection.BufferActiveReader();
			bool ddl = CommandType == CommandType.Text && Ddl.IsMatch(translated.Sql);
			if (!ddl)
				StandInDataReader.ReadTinyintColumns(_connection.Inner, inTransaction ? transaction.Inner : null);
			bool untypedStrings = true;
			while (true)
			{
				// ALTER TABLE of a table that a wrapper view (Bradalin_x over Frs_x) reads: the view is made again over the changed
				// table (tsql_alter_table of 28-ops2.sql), as a dropped or retyped column would otherwise be refused for the view
				// CREATE, ALTER and DROP FULLTEXT INDEX: the database's full-text index catalog (tsql_fulltext_index of 99c-catalog4.sql)
				string sql = CommandType == CommandType.Text && AlterTable.IsMatch(translated.Sql)
					? "SELECT tsql_alter_table($tsqlddl$" + translated.Sql + "$tsqlddl$)"
					: CommandType == CommandType.Text && FullTextIndex.IsMatch(CommandText)
					? "SELECT tsql_fulltext_index($tsqlddl$" + CommandText + "$tsqlddl$)" : translated.Sql;
				using (var cmd = new NpgsqlCommand(sql, _connection.Inner))
				{
					cmd.CommandType = CommandType;
					cmd.CommandTimeout = CommandTimeout == 0 ? 0 : CommandTimeout + 30;
					if (inTransaction)
						cmd.Transaction = transaction.Inner;
					foreach (var p in _parameters.Items)
						cmd.Parameters.Add(ToNpgsql(p, translated, untypedStrings));
					bool savepointSet = false;
					try
					{
						if (_connection.StatementTimeout != CommandTimeout)
						{
							Simple("SET statement_timeout = " + (CommandTimeout * 1000).ToString(CultureInfo.InvariantCulture));
							_connection.StatementTimeout = CommandTimeout;
						}
						if (inTransaction)
						{
							Simple("SAVEPOINT tsql_statement");
							savepointSet = true;
						}
						T result = execute(cmd);
						if (ddl)
							StandInDataReader.ForgetTinyintColumns(_connection.Inner);
						if (savepointSet)
							Simple("RELEASE SAVEPOINT tsql_statement");
						return result;
					}
					catch (PostgresException pex)
					{
						if (savepointSet)
							Simple("ROLLBACK TO SAVEPOINT tsql_statement");
						// a string parameter whose type PostgreSQL can't infer from its place (SELECT @p0 ...): send it as text
						if (pex.SqlState == "42P18" && untypedStrings && (!inTransaction || savepointSet))
						{
							untypedStrings = false;
							continue;
						}
						// a NULL string parameter used in places of different types (values (@p5, @p5) for an int and a citext column),
						// which SQL Server takes: the NULL parameters go in as NULL literals, each taking the type of its place
						if (pex.SqlState == "42P08" && CommandType == CommandType.Text && (!inTransaction || savepointSet))
						{
							var nulls = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
							foreach (var p in _parameters.Items)
								if ((p.Value == null || p.Value is DBNull) && p.Direction == ParameterDirection.Input
									&& (p.DbType == DbType.String || p.DbType == DbType.AnsiString || p.DbType == DbType.Guid))
									nulls.Add((p.ParameterName ?? "").StartsWith("@") ? p.ParameterName : "@" + p.ParameterName);
							var inlined = TSqlTranslator.Translate(CommandText, nulls);
							if (inlined.Sql != translated.Sql)
							{
								translated = inlined;
								continue;
							}
							// a string with a value tested for NULL first (@Words IS NULL OR Subject LIKE @Words): send it as text
							if (untypedStrings)
							{
								untypedStrings = false;
								continue;
							}
						}
						throw StandInErrors.Translate(pex);
					}
					catch (NpgsqlException nex)
					{
						throw StandInErrors.Translate(nex);
					}
				}
			}
		}

		private void Simple(string sql)
		{
			var transaction = _transaction != null && _transaction.Connection != null ? _transaction : _connection.Transaction;
			using (var cmd = new NpgsqlCommand(sql, _connection.Inner, transaction != null && transaction.Connection != null ? transaction.Inner : null))
				cmd.ExecuteNonQuery();
		}

		/// <summary>The value as PostgreSQL takes it in the tenant database's types (strings for uniqueidentifier,
		/// strings as untyped literals so that they take the type of their column).</summary>
		private static NpgsqlParameter ToNpgsql(SqlParameter p, TranslatedSql translated, bool untypedStrings)
		{
			string name = (p.ParameterName ?? "").StartsWith("@") ? p.ParameterName.Substring(1) : p.ParameterName;
			var np = new NpgsqlParameter { ParameterName = name, Direction = p.Direction };
			object v = p.Value;
			if (v == null || v is DBNull)
			{
				np.Value = DBNull.Value;
				if (p.DbType == DbType.String || p.DbType == DbType.AnsiString || p.DbType == DbType.Guid)
					np.NpgsqlDbType = NpgsqlDbType.Unknown;
				else
					np.DbType = p.DbType;
				return np;
			}
			if (v is Enum)
				v = Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()), CultureInfo.InvariantCulture);
			switch (v)
			{
				case string s:
					if (translated.LikeParameters.Contains(p.ParameterName) || translated.LikeParameters.Contains("@" + name))
						s = TSqlTranslator.ConvertLikePattern(s);
					np.Value = s;
					np.NpgsqlDbType = untypedStrings ? NpgsqlDbType.Unknown : NpgsqlDbType.Text;
					break;
				case char c:
					np.Value = c.ToString();
					np.NpgsqlDbType = untypedStrings ? NpgsqlDbType.Unknown : NpgsqlDbType.Text;
					break;
				case Guid g:
					np.Value = g.ToString("D").ToUpperInvariant();
					np.NpgsqlDbType = untypedStrings ? NpgsqlDbType.Unknown : NpgsqlDbType.Text;
					break;
				case bool b:
					np.Value = b;
					np.NpgsqlDbType = NpgsqlDbType.Boolean;
					break;
				case byte _:
				case sbyte _:
					np.Value = Convert.ToInt16(v, CultureInfo.InvariantCulture);
					np.NpgsqlDbType = NpgsqlDbType.Smallint;
					break;
				case ushort _:
					np.Value = Convert.ToInt32(v, CultureInfo.InvariantCulture);
					np.NpgsqlDbType = NpgsqlDbType.Integer;
					break;
				case uint _:
					np.Value = Convert.ToInt64(v, CultureInfo.InvariantCulture);
					np.NpgsqlDbType = NpgsqlDbType.Bigint;
					break;
				case ulong _:
					np.Value = Convert.ToDecimal(v, CultureInfo.InvariantCulture);
					np.NpgsqlDbType = NpgsqlDbType.Numeric;
					break;
				case DateTime d:
					np.Value = d;
					np.NpgsqlDbType = p.DbType == DbType.Date ? NpgsqlDbType.Date : NpgsqlDbType.Timestamp;
					break;
				case DateTimeOffset dto:
					np.Value = dto.UtcDateTime;
					np.NpgsqlDbType = NpgsqlDbType.Timestamp;
					break;
				case short _:
				case int _:
				case long _:
				case decimal _:
				case float _:
				case double _:
				case byte[] _:
				case TimeSpan _:
					np.Value = v;
					break;
				default:
					if (v is IConvertible conv && conv.GetTypeCode() == TypeCode.DateTime)
					{
						np.Value = conv.ToDateTime(CultureInfo.InvariantCulture);
						np.NpgsqlDbType = NpgsqlDbType.Timestamp;
					}
					else
					{
						np.Value = Convert.ToString(v, CultureInfo.InvariantCulture);
						np.NpgsqlDbType = untypedStrings ? NpgsqlDbType.Unknown : NpgsqlDbType.Text;
					}
					break;
			}
			return np;
		}
	}
}
