using DataLayer;
using Xunit;

namespace SaaS.Tests.DataLayer
{
	public class QuerySqlTests
	{
		[Fact]
		public void SelectNamesFieldsTableAndParameterisedWhere()
		{
			var query = new Query();
			query.AddTable("Incident");
			query.AddField("Subject");
			query.AddWhere(r => r.tf["Status"] == "Active");

			var sql = new SQLBuilder();
			query.BuildSQL(sql);
			var text = sql.ToString();

			Assert.Matches(@"(?is)^\s*SELECT\b.*\bSubject\b.*\bFROM\b.*\bIncident\b.*\bWHERE\b.*\bStatus\b\s*=\s*@\w+", text);
			Assert.DoesNotContain("Active", text);
		}
	}
}
