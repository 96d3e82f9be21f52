using System;
using DataLayer;
using Xunit;

namespace SaaS.Tests.Workflow
{
	// the metadata repository's check of an admin change (publishing a workflow) compares LastModified without its milliseconds
	public class DateFunctionSqlTests
	{
		[Fact]
		public void DateAddAndDatePartBecomeTSqlCallsWithTheirDatePart()
		{
			var when = new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc);
			var query = new Query();
			query.AddTable("Frs_def_tables");
			query.AddField("TableRef");
			query.AddWhere(r => (DateTime)SQLFunctions.DateAdd(r.tf["LastModified"], DatePart.MilliSecond, -(int)SQLFunctions.DatePart(r.tf["LastModified"], DatePart.MilliSecond)) == when);

			var sql = new SQLBuilder();
			query.BuildSQL(sql);

			Assert.Matches(@"DATEADD\(millisecond,\s*\(-\s*DATEPART\(millisecond,\s*LastModified\)\),\s*LastModified\)\s*=\s*@p0", sql.ToString());
		}
	}
}
