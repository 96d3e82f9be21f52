// Stands in for SQL Server's command parameter (SqlParameter): holds name, value and DbType; the command hands the
// value to PostgreSQL as the tenant database's types expect it.
using System.Data;
using System.Data.Common;

namespace SqlServerStandIn
{
	public sealed class StandInParameter : DbParameter
	{
		private DbType _dbType = DbType.String;
		private bool _dbTypeSet;

		public StandInParameter()
		{
		}

		public StandInParameter(string name, object value)
		{
			ParameterName = name;
			Value = value;
		}

		public override DbType DbType
		{
			get => _dbType;
			set { _dbType = value; _dbTypeSet = true; }
		}

		internal bool IsDbTypeSet => _dbTypeSet;

		public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

		public override bool IsNullable { get; set; }

		public override string ParameterName { get; set; }

		public override string SourceColumn { get; set; }

		public override object Value { get; set; }

		public override bool SourceColumnNullMapping { get; set; }

		public override int Size { get; set; }

		public override void ResetDbType()
		{
			_dbType = DbType.String;
			_dbTypeSet = false;
		}
	}
}
